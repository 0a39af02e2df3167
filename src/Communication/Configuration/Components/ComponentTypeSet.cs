/*
 * Groups communication and server types into static Type arrays, one class per area such as DNS,
 * HTTP, sessions, web sockets and DAV. Each array is filled once, when its class is statically
 * initialised, and holds only Type references, so no listed type is instantiated. Of these
 * classes, only the DNS set implements Common.ITypeSet and returns its array through GetTypes; the
 * others have only a constructor that does nothing. The classes share no state and need no call
 * order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Common;

namespace Communication.Configuration.Components
{
	/// <summary>
	/// The communication component type set.
	/// </summary>
    internal class COMMUNICATION_DAV_ComponentTypeSet
    {
        /// <summary>
        /// The array is empty, so this set names no types.
        /// </summary>
        private static readonly Type[] _types = new Type[]
        {
        };

		/// <summary>
		/// The constructor does no work; the array is built by the static field initialiser, not
		/// here.
		/// </summary>
		public COMMUNICATION_DAV_ComponentTypeSet()
		{
		}
    }
    internal class COMMUNICATION_DNS_ClientTypeSet : Common.ITypeSet
    {
        /// <summary>
        /// The listed types are resolvers, their factory, DNS serialization and record-type types,
        /// and hosts-file helpers; GetTypes yields them in this declared order.
        /// </summary>
        private static readonly Type[] _types = new Type[]
        {
			typeof(Communication.Client.DNS.DefaultDnsResolver),

			typeof(Communication.Client.DNS.StandaloneDnsResolver),

			typeof(Communication.Client.DNS.RedundantDnsResolver),

			typeof(Communication.Client.DNS.DnsResolverFactory),

			typeof(Communication.Interfaces.DNS.Serialization.DnsSerializer),
			typeof(Communication.Interfaces.DNS.DnsType),
			typeof(Communication.Interfaces.DNS.DnsRecordTypeSet),

			typeof(Communication.Client.DNS.HostsFileEmulator),

			typeof(Communication.Client.DNS.HostsFileManipulator),
        };

		/// <summary>
		/// Returns the shared static array itself rather than a copy, so every caller gets the same
		/// instance with the same order.
		/// </summary>
		public IEnumerable<Type> GetTypes()
		{
			return _types;
		}
    }
    internal class COMMUNICATION_HTTP_ComponentTypeSet
    {
        /// <summary>
        /// Client HTTP types; this set exposes no member that returns them.
        /// </summary>
        private static readonly Type[] _types = new Type[]
        {
			typeof(Communication.Client.HTTP.WebClient),
			typeof(Communication.Client.HTTP.WebRequestFactory),
        };

		public COMMUNICATION_HTTP_ComponentTypeSet()
		{
		}
    }
    internal class COMMUNICATION_MONITORING_ComponentTypeSet
    {
        /// <summary>
        /// A single-entry set holding the monitor type.
        /// </summary>
        private static readonly Type[] _types = new Type[]
        {
			typeof(Communication.Monitoring.CommunicationMonitor),
        };

		public COMMUNICATION_MONITORING_ComponentTypeSet()
		{
		}
    }
    internal class COMMUNICATION_RSH4581_ComponentTypeSet
    {
        /// <summary>
        /// A single-entry set holding the server type from the RSH4581 namespace.
        /// </summary>
        private static readonly Type[] _types = new Type[]
        {
			typeof(Communication.Server.RSH4581.RemoteShellServer),
        };

		public COMMUNICATION_RSH4581_ComponentTypeSet()
		{
		}
    }
    internal class COMMUNICATION_SESSION_ComponentTypeSet
    {
        /// <summary>
        /// Mostly interfaces and settings types from Communication.Interfaces. HttpVirtualPath also
        /// appears in the server HTTP set, so one type can belong to more than one set.
        /// </summary>
        private static readonly Type[] _types = new Type[]
        {
			typeof(Communication.Interfaces.IWebBrowserSession),
			typeof(Communication.Interfaces.IServerServiceControl),
			typeof(Communication.Interfaces.INetworkServer),
			typeof(Communication.Interfaces.HttpVirtualPath),
			typeof(Communication.Interfaces.IUserAgentQualifier),
			typeof(Communication.Interfaces.ISessionDataSerializer),
			typeof(Communication.Interfaces.IServerSessionControl),
			typeof(Communication.Interfaces.IHttpResponseFormatter),
			typeof(Communication.Interfaces.IServerSessionObject),
			typeof(Communication.Interfaces.ServerManifest),
			typeof(Communication.Interfaces.SessionAuthenticationData),
			typeof(Communication.Interfaces.IWebServerManager),
			typeof(Communication.Interfaces.ICORSWebHandlerSupport),

			typeof(Communication.Interfaces.WebSessionSettings),
			typeof(Communication.Interfaces.IAuthenticationPrincipalSession),
			typeof(Communication.Interfaces.SessionType)
        };

		public COMMUNICATION_SESSION_ComponentTypeSet()
		{
		}
    }
    internal class COMMUNICATION_WEBSOCKET_ComponentTypeSet
    {
        /// <summary>
        /// Pool and client web socket types, listed pool first.
        /// </summary>
        private static readonly Type[] _types = new Type[]
        {
			typeof(Communication.Client.WebSocket.WebSocketPool),

			typeof(Communication.Client.WebSocket.ClientWebSocket),
        };

		public COMMUNICATION_WEBSOCKET_ComponentTypeSet()
		{
		}
    }
    internal class SERVER_DAV_ComponentTypeSet
    {
        /// <summary>
        /// Server DAV request, handler and object types, listed together with the file-system
        /// binding interface from Communication.Interfaces.
        /// </summary>
        private static readonly Type[] _types = new Type[]
        {
			typeof(Communication.Server.DAV.DAVPropRequest),
			typeof(Communication.Server.DAV.DAVHandler4330),
			typeof(Communication.Server.DAV.DAVObject),
			typeof(Communication.Interfaces.IDAVFileSystemBinding2),
        };

		public SERVER_DAV_ComponentTypeSet()
		{
		}
    }
    internal class SERVER_HTTP_ComponentTypeSet
    {
        /// <summary>
        /// Mixes handler interfaces from Communication.Interfaces with server, web socket, writer
        /// and user-agent classes; HttpVirtualPath is shared with the session set.
        /// </summary>
        private static readonly Type[] _types = new Type[]
        {
			typeof(Communication.Interfaces.IWebHandlerProcessSession),
			typeof(Communication.Interfaces.IHttpHandler),
			typeof(Communication.Interfaces.IWebHandlerWithSessionSupport),

			typeof(Communication.Server.HTTP.HttpServer),

			typeof(Communication.Server.HTTP.HttpServerMif),
			typeof(Communication.Server.HTTP.WebSockets.WebSocketProtocol),
			typeof(Communication.Server.HTTP.WebSockets.WebSocketHandlerHelper),

			typeof(Communication.Server.HTTP.HttpHandlerWrapperFactory),
			typeof(Communication.Interfaces.HttpVirtualPath),
			typeof(Communication.Server.HTTP.Writers.HttpChunkedWriter),
			typeof(Communication.Server.HTTP.WebSockets.WebSocketHandlerHelper),
			typeof(Communication.Server.HTTP.HttpUserAgentQualifier)
        };

		public SERVER_HTTP_ComponentTypeSet()
		{
		}
    }
}
