/*
 * Supplies, through ITypeSet, a fixed list of the communication layer's types: service and session
 * interfaces, mail and HTTP abstractions, concrete DNS, HTTP, POP3, SMTP and UDP clients, trace
 * flag types and the handshake message classes. GetTypes is an iterator, so nothing is built up
 * front, and each enumeration walks the yield statements again in the order written.
 */
using System;
using System.Collections.Generic;
using Common;
using Communication.Client.DNS;
using Communication.Client.HTTP;
using Communication.Client.POP3;
using Communication.Client.SMTP;
using Communication.Client.UDP;
using Communication.Diagnostics;
using Communication.Interfaces;
using Communication.Interfaces.Mail;
using Communication.Monitoring;
using Communication.Server.DIGID;
using Communication.Server.DIGID.Messages;

namespace Communication
{
    /// <summary>
    /// Holds no state, so every instance returns the same sequence.
    /// </summary>
    public class CommunicationTypeSet : ITypeSet
    {
        #region ITypeSet Members

        /// <summary>
        /// Yields one Type per statement, in source order. A consumer that stops early never
        /// reaches the later entries, and adding a type means adding a yield line here.
        /// </summary>
        public IEnumerable<Type> GetTypes()
        {
            yield return typeof(ISessionManager);
            yield return typeof(IFileSystemBinding);
            yield return typeof(IWebDAVHttpHandler);
            yield return typeof(IMailMessage);
            yield return typeof(IMailBoxSession);
            yield return typeof(ICORSWebHandlerSupport);
            yield return typeof(IOAuthConfiguration);
            yield return typeof(IOAuth2ServiceProfile);
            yield return typeof(ICORSWebHandlerSupport);
            yield return typeof(IMailRouter);
            yield return typeof(IMailAuthenticationManager);
            yield return typeof(IWebServerManager);
            // From here the list also names concrete classes, such as the UPnP model types, not
            // only interfaces.
            yield return typeof(UpnpServiceDescriptor);
            yield return typeof(UpnpNetworkStatus);
            yield return typeof(ISessionDataSerializer);
            yield return typeof(IAuthenticationPrincipalSession);
            yield return typeof(IApplicationAuthenticationSettings);
            yield return typeof(IHttpResponseFormatter);
            yield return typeof(IDnsResolver);
            yield return typeof(IUserAgentQualifier);
            yield return typeof(IServerServiceControl);
            yield return typeof(IServerSessionObject);
            yield return typeof(IServerSessionControl);
            yield return typeof(HttpVirtualPath);
            yield return typeof(WebRequestFactory);
            // Concrete clients such as WebClient, Pop3Client and SmtpClient sit in the same flat
            // list as the interfaces, and the sequence draws no distinction between them.
            yield return typeof(WebClient);
            yield return typeof(Pop3Client);
            yield return typeof(SmtpClient);
            yield return typeof(MailBoxFolderName);
            yield return typeof(NetworkClientValidationEventArgs);
            yield return typeof(INetworkServer);
            yield return typeof(HostsFileManipulator);
            yield return typeof(IFrontendProxy);
            yield return typeof(DAVHandlerTraceFlag);
            yield return typeof(HttpServerTraceFlag);
            yield return typeof(WebSessionSettings);
            yield return typeof(DnsTraceFlag);
            yield return typeof(DnsManager);
            yield return typeof(HostsFileEmulator);
            yield return typeof(HostsFileManipulator);
            yield return typeof(CommunicationMonitor);
            yield return typeof(IUdpSocketClient);
            yield return typeof(UdpSocketClientAR);
            yield return typeof(UdpSocketClientAsync);
            yield return typeof(SessionType);
            yield return typeof(SessionManifest);
            yield return typeof(HandshakeRequest);
            yield return typeof(HandshakeResponse);
            yield return typeof(INetworkClientMonitor);
        }

        #endregion
    }
}
