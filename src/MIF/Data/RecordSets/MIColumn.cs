/*
 * Describes one column of a record descriptor. Clone makes a shallow copy, and Accessor is marked
 * NonSerialized and is cleared in untyped copies.
 */
using System;


namespace MIF.Data.RecordSets
{
	public class MIColumn
	{
		public string          Name;
		public MIDataType      DataType;
		public string          CellTemplate;
		[NonSerialized]
		public object          Accessor;
		public MIColumnFlags   Flags;
		public string          Width;
		public string          TextAlign;
		public string          LabelRID;

		public int             Index;

		public MIColumn Clone()
		{
			return (MIColumn)MemberwiseClone();
		}
	}
}
