/*
 * Names one property to set by name and namespace URI.
 */
using Communication.Server.DAV.Abstract;

namespace Communication.Server.DAV.Data
{
	public class DAVPropSet : DAVPropAction
	{
		public DAVPropSet(string name, string namespaceuri)
			: base(name, namespaceuri)
		{
		}
	}
}
