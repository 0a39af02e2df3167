/*
 * Names one collection; its Name field uses the "segment-name" cell template.
 */
using MIF.Data.Attributes;

namespace MIF.Data
{
	public class MICollection
	{
		[MICellTemplate("segment-name")]
		public string Name;

		public MICollection()
		{
		}

		public MICollection(string name)
		{
			Name = name;
		}
	}
}
