/*
 * Exposes a consensus node as a management-information component: Query reads the path of an
 * MIQuery and answers with record sets built from the node's live state at the time of the call.
 * An empty path returns the node's own record plus the contingent-node table. A path whose first
 * name is ContingentNodes returns only that table. Any other path raises NotSupportedException,
 * which is caught, so its message ends up in the result's ErrorMessage instead of being thrown to
 * the caller.
 */
using Common;
using BRIVOTEC.Consensus;
using BRIVOTEC.Contingent;
using BRIVOTEC.MIF.Abstract;
using BRIVOTEC.MIF.Data.Consensus;
using BRIVOTEC.Network;
using MIF;
using MIF.Converters;
using MIF.Data;
using MIF.Data.RecordSets;

namespace BRIVOTEC.MIF.Accessors
{
    internal class ConsensusNodeMIAccessor : IMIComponentAccessor
    {
        // Properties
        private INetworkAdapter Adapter => Node.Adapter;
        /// <summary>
        /// The wrapped node; each query reads its values again from it, and this accessor caches
        /// nothing.
        /// </summary>
        private IConsensusNode Node { get; }

        // Constructors
        public ConsensusNodeMIAccessor(IConsensusNode cnode)
        {
            Node = cnode;
        }

        // Methods
        public Task<MIResult> Query(MIQuery query)
        {
            MIResult result = new();
            MIQueryAnalyzer qa = new(query);
            result.Origin = GetType().Name;

            try
            {
                // An empty path asks for the component itself, so both its own record and its
                // member table are returned.
                if(qa.NumberOfSegments == 0)
                {
                    result = result.WithRecordSet(GetNodeRS());
                    result = result.WithRecordSet(GetContingentNodesRS());
                }
                else if (qa.Names.First() == nameof(ConsensusNodeAccessor.ContingentNodes))
                {
                    result = result.WithRecordSet(GetContingentNodesRS());
                }
                else
                {
                    throw new NotSupportedException($"E5212-08: CUBE consensus node accessor query {qa.Path.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.");
                }
            }
            catch (Exception e)
            {
                // Any failure, including the unsupported-path exception above, ends up in
                // ErrorMessage; record sets added before the failure stay in result because result
                // is reassigned after each successful step.
                result.ErrorMessage = e.ToSummaryString();
            }

            return Task.FromResult(result);
        }

        private MIRecordSet GetNodeRS()
        {
            // Routing table and contingent may be null: the two counts then fall back to 0 and
            // SOCMID to null. UpTime is UtcNow minus StartTime at the moment of the query.
            return MIRecordSetFactory.CreateSelf(new ConsensusNodeMI
            {
                Address = Node.Address.ToString(),
                NetworkName = Node.Address.NetworkName,
                KeyIdentifier = Node.Address.PublicKey.KeyIdentifier,
                IsActive = Node.IsReady,
                NumberOfRoutes = Node.RT?.NumberOfRoutes ?? default,
                NumberOfConsensusNodes = Node.Contingent?.NumberOfConsensusNodes ?? default,
                SOCMID = Node.Contingent?.SOCMID.To20String(),
                RefreshRate = Node.RefreshMonitor.RefreshRate,
                StartTime = Node.StartTime,
                UpTime = DateTime.UtcNow - Node.StartTime,
                RoutingVersion = Node.Routing.Version,
                UrnCount = Node.Routing.Quotient
            });
        }

        private MIRecordSet GetCollectionRS()
        {
            return MIRecordSetFactory.CreateCollection
                (
                    new MICollection(nameof(ConsensusNodeAccessor.ContingentRoutes))
                );
        }

        private MIRecordSet GetContingentNodesRS()
        {
            // Converts each node of the contingent into one ConsensusRouteMI row through
            // ConvertRoute.
            return MIRecordSetFactory.Create(nameof(ConsensusNodeAccessor.ContingentNodes), Node.Contingent.Nodes.Select(ConvertRoute), MIRecordSetFlags.None);
        }

        private ConsensusRouteMI ConvertRoute(IContingentNodeMonitor argument)
        {
            ConsensusRouteMI record = new()
            {
                Address = argument.Address.ToString(),
                NetworkName = argument.Address.NetworkName,
                IsMember = argument.IsMember,
                IsLocal = argument.IsLocal,
                IsServiceAssigned = argument.IsServiceAssigned,
                IsStatusPending = argument.IsStatusPending,
                IsSynchronized = argument.IsSynchronized,
                Synchronization = argument.Synchronization.ToString()
            };

            // NumberOfKeys and Version are filled only when the routing table has a route to the
            // member's address; otherwise they keep their default 0.
            if (Node.RT.GetRoute(argument.Address) is var route && route != null)
            {
                record.NumberOfKeys = route.Quotient;
                record.Version = route.Version;
            }

            return record;
        }
    }
}
