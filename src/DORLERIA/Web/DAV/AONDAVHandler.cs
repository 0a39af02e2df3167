/*
 * Exposes the DAVHandler4330 base unchanged as a factory-registered type with a parameterless
 * constructor.
 */
using Common;
using Communication.Server.DAV;

namespace DORLERIA.Web.DAV
{
#pragma warning disable CS8625
	[ObjectFactoryAttribute(100)]
	public class AONDAVHandler : DAVHandler4330
	{
		public AONDAVHandler() { }
	}
#pragma warning restore CS8625
}
