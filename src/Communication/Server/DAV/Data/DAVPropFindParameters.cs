/*
 * Collects a property lookup: an all-properties flag, an optional depth and the requested names
 * with namespaces, appended in order with duplicates kept.
 */
using System.Collections.Generic;

namespace Communication.Server.DAV.Data
{
	public class DAVPropFindParameters
	{
		public bool AllProperties { get; internal set; }

		public int? Depth { get; internal set; }

		public List<DAVPropQuery> Properties { get; }

		public DAVPropFindParameters() => Properties = new List<DAVPropQuery>();

		public void AddProperty(string name, string namespaceuri) => Properties.Add(new DAVPropQuery(name, namespaceuri));
	}
}
