/*
 * UPnP status models: discovered and published services, each described by location, server, ST
 * and USN strings. The attribute names its HTML converter by a string.
 */
using Common;

namespace Communication.Interfaces
{
    [HtmlConverterBinding("NetworkStatusToHtmlConverter")]
    public class UpnpNetworkStatus
    {
        public UpnpServiceDescriptor[] DiscoveredServices;

        public UpnpServiceDescriptor[] PublishedServices;
    }

    public class UpnpServiceDescriptor
    {
        public string Location;

        public string Server;

        public string ST;

        public string USN;
    }
}
