/*
 * Holds the properties to set and to remove, as two lists created empty and filled by callers.
 */
using System.Collections.Generic;

namespace Communication.Server.DAV.Data
{
	public class DAVPropPatchParameters
	{
		public List<DAVPropSet> Set { get; }

		public List<DAVPropRemove> Remove { get; }

		public DAVPropPatchParameters()
		{
			Set = new List<DAVPropSet>();
			Remove = new List<DAVPropRemove>();
		}
	}
}
