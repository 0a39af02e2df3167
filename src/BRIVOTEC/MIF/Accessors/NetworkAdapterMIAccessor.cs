/*
 * Publishes a network adapter as a management-information component with three nested collections.
 * Query with an empty path returns the adapter's own record and a collection record listing
 * Connections, ServiceCatalog and Routes. A path whose first name matches one of those names
 * returns that table. Any other name raises NotSupportedException, and the catch turns it into the
 * result's ErrorMessage. Connection rows come from the adapter's connectors and route rows from
 * its logical destinations. The service catalog table comes from ServiceCatalogMIAccessor when the
 * adapter offers an IServiceCatalog service.
 */
using Common;
using Common.Buffering;
using BRIVOTEC.MIF.Abstract;
using BRIVOTEC.MIF.Data.Network;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Abstract;
using MIF;
using MIF.Converters;
using MIF.Data;
using MIF.Data.RecordSets;

namespace BRIVOTEC.MIF.Accessors
{
    internal class NetworkAdapterMIAccessor : IMIComponentAccessor
    {
        // Properties
        protected INetworkAdapter Adapter { get; }

        // Constructors
        public NetworkAdapterMIAccessor(INetworkAdapter adapter)
        {
            // A null adapter is rejected here, so queries never see a null adapter.
            Adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        }

        // Methods
        public Task<MIResult> Query(MIQuery query)
        {
            MIResult result = new();
            MIQueryAnalyzer qa = new(query);
            result.Origin = GetType().Name;

            try
            {
                if (qa.NumberOfSegments == 0)
                {
                    result = result.WithRecordSet(GetAdapterRS());
                    result = result.WithRecordSet(GetCollectionRS());
                }
                else
                {
                    // Names are matched by exact, case-sensitive string comparison and must equal
                    // the names announced by GetCollectionRS.
                    switch (qa.Names.First())
                    {
                        case "Connections": result = result.WithRecordSet(GetConnectionsRS()); break;
                        case "ServiceCatalog": result = result.WithRecordSet(GetServiceCatalogRS()); break;
                        case "Routes": result = result.WithRecordSet(GetRoutesRS()); break;
                        default: throw new NotSupportedException($"E4119-09: TODO: query {qa.Path.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
                    }
                }
            }
            catch (Exception e)
            {
                result.ErrorMessage = e.ToSummaryString();
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Announces the nested collections a client can ask for next; each name matches a case
        /// handled in Query.
        /// </summary>
        private MIRecordSet GetCollectionRS()
        {
            return MIRecordSetFactory.CreateCollection
            (
                new MICollection("Connections"),
                new MICollection("ServiceCatalog"),
                new MICollection("Routes")
            );
        }

        private MIRecordSet GetAdapterRS()
        {
            // BufferPoolUsage reads the shared BufferPool singleton, so it reports the bytes used
            // by that pool as a whole, not only by this adapter.
            return MIRecordSetFactory.CreateSelf(new NetworkAdapterMI
            {
                LocalAddress = Adapter.LocalAddress.ToString(),
                BufferPoolUsage = BufferPool.Instance.BytesUsed,
                Implementation = Adapter.GetType().FullName
            });
        }

        private MIRecordSet GetConnectionsRS()
        {
            return MIRecordSetFactory.Create("Connections", Adapter.Connections.Select(ConvertConnectionMI), MIRecordSetFlags.None);
        }

        private MIRecordSet GetRoutesRS()
        {
            return MIRecordSetFactory.Create("Routes", Adapter.Entries.Select(ConvertRoute), MIRecordSetFlags.None);
        }

        /// <summary>
        /// Returns null when the adapter has no service catalog; Query passes that null on to
        /// WithRecordSet.
        /// </summary>
        private MIRecordSet? GetServiceCatalogRS()
        {
            MIRecordSet? result = null;

            if(Adapter.TryGetService(out IServiceCatalog? catalog))
            {
                result = new ServiceCatalogMIAccessor(catalog).GetCatalogRS();
            }

            return result;
        }

        private static ConnectionMI ConvertConnectionMI(IConnector connector)
        {
            ConnectionMI result = new() { LocalAddress = connector.LocalAddress.ToString() };
            // Remote address, endpoints and error are optional on a connector; each is read
            // null-conditionally, so a connector without them still yields a row with those
            // columns null.
            result.RemoteAddress = connector.RemoteAddress?.ToPrintableString();
            result.RemoteEP = connector.RemoteEP?.ToString();
            result.LocalEP = connector.LocalEP?.ToString();
            result.Connected = connector.IsConnected;
            result.Inbound = connector.IsInbound;
            result.Error = connector.Error?.ToSummaryString();
            return result;
        }

        private static NetworkRouteMI ConvertRoute(ILogicalDestination entry)
        {
            NetworkRouteMI result;

            // A destination with a best route is described through that route. Without one, the
            // row is built from the destination alone: Metric is set to -1, IsExpired is copied,
            // and Via, ViaName, IsLocal and Service keep their defaults.
            if (entry.BestRoute is ILogicalRoute route)
            {
                result = ConvertRoute(entry, route);
            }
            else
            {
                result = CreateFromLogicalDestination(entry);
                result.LastModified = entry.LastModified;
                result.IsExpired = entry.IsExpired;
                result.Metric = -1;
            }

            return result;
        }

        private static NetworkRouteMI CreateFromLogicalDestination(ILogicalDestination entry)
        {
            return new() { Address = entry.DestinationAddress.ToString(), NetworkName = entry.DestinationAddress.ToPrintableString() };
        }

        private static NetworkRouteMI ConvertRoute(ILogicalDestination entry, ILogicalRoute argument)
        {
            NetworkRouteMI record = CreateFromLogicalDestination(entry);
            record.Metric = argument.Metric;
            record.Via = argument.AdapterAddress.ToString();
            record.ViaName = argument.AdapterAddress.ToPrintableString();
            record.LastModified = entry.LastModified;
            // Only a route that is an ILocalRoute counts as local; for it Service holds the type
            // name of the local node, and for any other route Service is null.
            record.IsLocal = argument is ILocalRoute;
            record.Service = (argument as ILocalRoute)?.Node.GetType().Name;
            return record;
        }
    }
}
