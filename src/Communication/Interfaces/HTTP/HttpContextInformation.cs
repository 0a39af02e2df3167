/*
 * Plain record of an HTTP request's method, local and remote addresses, and virtual path.
 */
namespace Communication.Interfaces.HTTP
{
  public class HttpContextInformation
  {
    public string HttpMethod;
    public string LocalAddress;
    public string RemoteAddress;
    public string VirtualPath;
  }
}
