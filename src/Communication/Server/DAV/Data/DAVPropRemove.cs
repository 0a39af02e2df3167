/*
 * Names one property to remove by name and namespace URI.
 */
using Communication.Server.DAV.Abstract;

namespace Communication.Server.DAV.Data
{
	public class DAVPropRemove : DAVPropAction
	{
		public DAVPropRemove(string name, string namespaceuri)
			: base(name, namespaceuri)
		{
		}
	}
}
