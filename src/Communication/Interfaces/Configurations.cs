/*
 * Plain data holders for web, session and network settings: DAV content formats, certificate and
 * connection-validation event arguments, request context, server mapping and manifests, session
 * authentication and sharing descriptors, and default timeouts. Nearly all members are public
 * fields with no behaviour. The logic is limited to three places: copying endpoints from a
 * connected TcpClient, cloning authentication data for network use, and a short text form of that
 * data.
 */
using System;

namespace Communication.Interfaces
{
  public class DAVPropFindFormat : DAVContentFormat
  {
    public object Arguments;
  }
  public class DAVLockDiscoveryFormat : DAVContentFormat
  {
  }
  public class HttpCertificateEventArgs : EventArgs
  {
    public object Certificate;
    public bool IsTrusted;
  }
  public class NetworkClientValidationEventArgs : EventArgs
  {
    public NetworkClientValidationEventArgs()
    {
    }
    public NetworkClientValidationEventArgs(System.Net.Sockets.TcpClient client)
    {
      // Both endpoints are read from the client's underlying socket at construction, so client and
      // its Client socket must be non-null or this throws.
      this.RemoteEndPoint = client.Client.RemoteEndPoint;
      this.LocalEndPoint = client.Client.LocalEndPoint;
    }
    public readonly System.Net.EndPoint RemoteEndPoint;
    public readonly System.Net.EndPoint LocalEndPoint;
    /// <summary>
    /// Both constructors leave this null.
    /// </summary>
    public Exception CancelConnection;
  }
  public class RequestContext
  {
    public System.Web.HttpContextBase HttpContext { get; set; }
    public object RouteData { get; set; }
  }
  public class WebServerMapping
  {
    public string URL;
    public byte[] ServerIdentifier;
    public WebSessionSupport SessionSupport;
    public double Priority;
  }
  public class ServerManifest : IWebSessionSerializable
  {
    public string LogicalName;
    public string PhysicalAddress;
    public string Instance;
    public string SessionSupport;
    public double Priority;
  }
  public class SessionAuthenticationData : IWebSessionSerializable, IWebSessionAuthenticationData, IWebSessionPrincipalItem
  {
    public object Origin;
    public string Format;
    public string Realm;
    public string UPN;
    public string KeyID;
    public byte[] Certificate;
    public string HostURI;
    public string Delegate;
    public string UniqueIdentifier;
    public string DeviceCID;
    public string ServiceName;
    public SessionAuthenticationData CloneForNetwork()
    {
      // MemberwiseClone is a shallow copy, so arrays such as Certificate are shared with the
      // original; only Origin is cleared on the clone.
      SessionAuthenticationData result = (SessionAuthenticationData)MemberwiseClone();
      result.Origin = null;
      return result;
    }
    public override string ToString()
    {
      // A null UPN yields "SAD()" because string concatenation treats null as empty.
      return "SAD(" + UPN + ")";
    }
  }
  public class SessionManifest : IWebSessionSerializable
  {
    public byte[] UniqueRandom;
    public string ServerLogicalName;
    public byte[] InitialServerIdentifier;
    public string ServerPhysicalAddress;
    public string CreationTimeStamp;
    public string ClientAddress;
    public string UserAgent;
    public string SessionType;
  }
  public class SharedSessionDescriptor : IWebSessionSerializable
  {
    public string OwnUPN;
    public string OtherUPN;
    public byte[] SharedSessionKey;
    public byte[] SharedSecret;
    public byte[] OtherCertificate;
  }
  public static class WebSessionSettings
  {
    /// <summary>
    /// Both defaults are 300 and are mutable statics, so any change applies process-wide.
    /// </summary>
    public static double DefaultSessionTimeout = 300;
    public static double ItemRefreshTimeout = 300;
  }
}
