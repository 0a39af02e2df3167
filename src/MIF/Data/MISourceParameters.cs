/*
 * Collects a source key and a tag set through chained calls. Tags is created on the first add,
 * null tags in the input are added as they are, and duplicates are kept only once.
 */
using System.Collections.Generic;

namespace MIF.Data
{
	public class MISourceParameters
	{
		public string Key;

		public HashSet<string>? Tags;

		public MISourceParameters WithTags(IEnumerable<string?>? tags)
		{
			if (tags != null)
			{
				foreach (var tag in tags)
				{
					WithTag(tag);
				}
			}

			return this;
		}

		public MISourceParameters WithTag(string tag)
		{
			Tags = Tags ?? new HashSet<string>();
			Tags.Add(tag);
			return this;
		}
	}
}
