/*
 * An untyped record whose field values follow the descriptor's column order.
 */
using System.Collections.Generic;

namespace MIF.Data.RecordSets
{
	public class MIRecord
	{
		public List<object?> Fields;

		public MIRecord()
		{
		}

		public MIRecord(List<object?> argument)
		{
			Fields = argument;
		}
	}
}
