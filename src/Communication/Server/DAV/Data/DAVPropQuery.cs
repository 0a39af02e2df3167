/*
 * Names one requested property by name and namespace URI.
 */
using Communication.Server.DAV.Abstract;

namespace Communication.Server.DAV.Data
{
	public class DAVPropQuery : DAVPropAction
	{
		public DAVPropQuery(string name, string namespaceuri)
			: base(name, namespaceuri)
		{
		}
	}
}
