using System.Net;

using Communication.Server.HTTP;

namespace DORLERIA.Web.DAV
{
	/// <summary>
	/// The WebDAV/HTTP server over a workspace: Communication's HTTP server with the DORLERIA DAV
	/// handler mapped at "/", whose binding (DAVWebCMB) projects the workspace, below the given
	/// collection path when one is given. It listens on the loopback address unless Address is set,
	/// and speaks HTTPS when a server certificate is set.
	/// </summary>
	public class AONDAVWebServer : HttpServer
	{
		public DAVWebCMB Binding { get; }

		public AONDAVWebServer(ICollectionManagerBase workspace, string collectionPath)
		{
			Binding = new DAVWebCMB((ICollectionManager)workspace, collectionPath);
			Address = IPAddress.Loopback;

			AddHandlerMapping("/", new AONDAVHandler { Binding = Binding });
		}
	}
}
