/*
 * Builds fixed-width text tables for debugging from management queries: the routes and connections
 * of a network adapter, and the service publications of a catalog. Each method parses a one-word
 * query, runs it through the accessor that CubeMifAccessorFactory returns, and writes one line per
 * item of the first record set. With no record set, the result is an empty string.
 */
using BRIVOTEC.MIF;
using BRIVOTEC.MIF.Data.Network;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Logical.Data;
using MIF;
using System;
using System.Linq;
using System.Text;

namespace BRIVOTEC.Utilities
{
    public class CubeMifResultFormatter
    {
        #region Routes

        public static string RoutesToDebugString(INetworkAdapter adapter)
        {
            var sb = new StringBuilder();
            var q = new MIQueryParser().Parse("Routes");
            // Only the first record set is read, and OfType skips any items of other types in it.
            var rs = CubeMifAccessorFactory.GetAccessor(adapter)
                .Query(q)
                .Result.RecordSets
                .FirstOrDefault();
            if (rs != null)
            {
                foreach (var r in rs.Items.OfType<NetworkRouteMI>())
                {
                    sb.Append($"D4852-05: ");
                    sb.AppendFormat("|{0,-16}", r.NetworkName);
                    sb.AppendFormat("|{0,-16}", r.ViaName);
                    // A negative metric prints as "xxx" when the route has expired and "---"
                    // otherwise. For example, metric -1 on an expired route shows "xxx", while
                    // metric 3 shows "  3".
                    sb.AppendFormat("|{0,3}", r.Metric < 0 ? (r.IsExpired ? "xxx" : "---") : r.Metric.ToString());
                    sb.Append($"|{r.Address}");
                    sb.Append($"|{r.Via}");
                    sb.Append($"|{r.LastModified.ToString("yyyy-MM-dd HH:mm:ss")}");
                    sb.AppendLine();
                }
            }
            return sb.ToString();
        }

        #endregion Routes

        #region Service

        public static string ServiceCatalogToDebugString(IServiceCatalog catalog)
        {
            var t = DateTime.UtcNow;
            var sb = new StringBuilder();
            var q = new MIQueryParser().Parse("ServicePublication");
            var rs = CubeMifAccessorFactory.GetAccessor(catalog)
                .Query(q)
                .Result.RecordSets
                .FirstOrDefault();
            if (rs != null)
            {
                foreach (var r in rs.Items.OfType<ServicePublicationMI>())
                {
                    // Expiry is shown as seconds remaining, measured from one UtcNow taken before
                    // the query, so all rows share that reference. An unset expiry prints "-", and
                    // a past one goes negative: expiring 2.5 s before it gives "-2.500s".
                    var x = r.Expires;
                    sb.AppendLine($"D4852-04: " +
                        $"{r.Name.PadRight(30)}|" +
                        $"{r.ServiceAddress}|" +
                        $"{r.AdapterAddress}|" +
                        $"{r.Origin}|" +
                        $"{((default(DateTime) == x) ? "-" : (x - t).TotalSeconds.ToString("0.000") + "s").PadLeft(10)}");
                }
            }
            return sb.ToString();
        }

        #endregion Service

        #region Connection

        public static string ConnectionsToDebugString(INetworkAdapter adapter)
        {
            var sb = new StringBuilder();
            var q = new MIQueryParser().Parse("Connections");
            var rs = CubeMifAccessorFactory.GetAccessor(adapter)
                .Query(q)
                .Result.RecordSets
                .FirstOrDefault();
            if (rs != null)
            {
                foreach (var r in rs.Items.OfType<ConnectionMI>())
                {
                    // Connected prints as "*" or "_" and direction as in or out. The error text
                    // ends the row.
                    sb.AppendFormat("E4851-20: {0,-20}|{1,-12}|{2}|{3,-5}|{4}", r.RemoteEP, r.RemoteAddress, r.Connected ? "*" : "_", r.Inbound ? "in" : "out", r.Error);
                    sb.AppendLine();
                }
            }
            return sb.ToString();
        }


        #endregion Connection
    }
}
