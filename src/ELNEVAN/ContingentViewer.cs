using Common;
using Common.Stateful;
using BRIVOTEC.Consensus.Client;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Network;
using BRIVOTEC.Consensus.Statistics;
using BRIVOTEC.Network;
using DRATAVEL;
using DRATAVEL.Data;
using ELNEVAN.Monitoring;
using ELNEVAN.Monitoring.Abstract;
using IContentReader = ELNEVAN.Monitoring.Abstract.IContentReader;
using ELNEVAN.Monitoring.Data;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace ELNEVAN
{
    /// <summary>
    /// Represents a viewer interface for CUBE contingents.
    /// </summary>
    /// <remarks>
    /// This interface implementation provides a a range of methods related to contingent
    /// visualization. Use this interface to obtain a complete list of contingent nodes
    /// in the contingent along with a variety of other CUBE‑specific content elements.
    /// </remarks>
    /// <seealso cref="ELNEVANContingentEntry.Viewer"/>
    /// <implements cref="IContingentViewer"/>
    public class ContingentViewer : StatefulObject, IContingentViewer
    {
        #region private ‑ fields
        
        private ContingentSimulatorWrapper _simulator;
        private Lazy<Task<ConsensusStatisticsDataSet>> _consensusstatistics;
        private Lazy<Task<ContingentNodeCollection>> _contingentnodecollection;

        #endregion
        #region public ‑ properties
        
        /// <summary>
        /// Gets the viewer security credential.
        /// </summary>
        
        public X509Certificate2 Credential { get; }
        
        /// <summary>
        /// Gets the CUBE contingent entry.
        /// </summary>
        
        public IContingentEntry Entry { get; }
        
        #endregion
        #region protected ‑ properties
        
        /// <summary>
        /// Gets the consensus statistic data set.
        /// </summary>
        /// <remarks>
        /// This property returns a task that, when awaited, returns the consensus
        /// statistics dataset.
        /// </remarks>
        
        protected Task<ConsensusStatisticsDataSet> ConsensusStatistics => _consensusstatistics.Value;
        
        #endregion
        #region private ‑ properties
        
        /// <summary>
        /// Gets the menu builder instance for creating node actions.
        /// </summary>

        private MenuBuilder MB { get; }
        
        /// <summary>
        /// Gets the node status collection.
        /// </summary>

        private NodeStatusCollection Nodes { get; }
        
        #endregion
        
        #region public ‑ constructors
        
        /// <summary>
        /// Creates a new instance of the contingent entry viewer object.
        /// </summary>
        /// <param name="entry">
        /// The contingent entry object that owns this viewer.
        /// </param>
        /// <param name="credential">
        /// The default viewer credential.
        /// </param>
        
        public ContingentViewer(IContingentEntry entry, X509Certificate2 credential)
        {
            Entry = entry;
            Credential = credential;
            Nodes = new NodeStatusCollection(this);
            MB = new MenuBuilder();
            // The true argument makes these lazy values thread-safe. Statistics are fetched once
            // per viewer and never refreshed.
            _consensusstatistics = new(() => ValidateConsensusStatistics(), true);
            _contingentnodecollection = new(() => ValidateContingentNodeCollection(), true);
            this.AddHandler<SimulatorStartEvent>(ProcessSimulatorStart);
        }
        
        #endregion
        #region private ‑ properties
        

        #endregion
        #region protected ‑ properties
        
        /// <summary>
        /// Indicates whether this object will log events.
        /// </summary>
        
        protected override bool ShowEvents => true;
        
        #endregion
        #region private ‑ methods
        
        private async Task<ConsensusStatisticsDataSet> ValidateConsensusStatistics()
        {
            var control = new ControlOperation()
            {
                Action = "consensus-statistics",
            };
            Trace(true, "M4784-05: waiting for node ...");
            var node = await Entry.GetNode();
            Trace(true, "M4784-05: execute control ...");
            await node.Execute(control);
            var result = control.ConsensusStatistics;
            // Assumes the summary has at least one row. An empty summary throws here and faults
            // the cached statistics task.
            Trace(true, $"M4784-05: received statistics from {result.Summary.Rows[0]["NumberOfNodes"]} node(s).");
            return result;
        }
        
        private async Task<ContingentNodeCollection> ValidateContingentNodeCollection()
        {
            var node = await Entry.GetNode();
            var result = new ContingentNodeCollection();
            // All nodes are queried concurrently. One failed conversion faults the whole
            // collection, which stays cached.
            var tasks = node.ContingentNodes.Select(ConvertNode);
            result.Nodes = (await Task.WhenAll(tasks)).ToList();
            return result;
        }
        #endregion
        #region public ‑ methods
        
        /// <summary>
        /// Gets a list of contingent nodes.
        /// </summary>
        /// <returns>
        /// An awaitable that returns the contingent data.
        /// </returns>
        
        public Task<ContingentNodeCollection> GetContingentNodes()
        {
            return _contingentnodecollection.Value;
        }
        
        /// <summary>
        /// Gets the specified content element.
        /// </summary>
        /// <param name="name">
        /// The content name.
        /// </param>
        /// <param name="format">
        /// The output format.
        /// </param>
        /// <returns>
        /// An awaitable task that returns a content reader.
        /// </returns>
        /// <exception cref="NotSupportedException">
        /// Thrown when the content or format is not supported.
        /// </exception>
        /// <remarks>
        /// Use this method to obtain access to various CUBE formats in various representation
        /// formats.
        /// </remarks>

        public async Task<IContentReader> GetContentReader(string name, string format = null)
        {
            var result = null as IContentReader;
            switch (name)
            {
                case "consensus-statistics":
                    // A null format falls through to the default case and throws
                    // NotSupportedException.
                    switch (format)
                    {
                        case "svg":
                        case ".svg":
                            result = new ConsensusFlowerReader(await ConsensusStatistics);
                            break;
                        default:
                            throw new NotSupportedException($"E4784-04: CUBE contingent viewer content format {format.Quote()} was not supported.");
                    }
                    break;
                default:
                    throw new NotSupportedException($"E4783-05: CUBE contingent viewer content element {name.Quote()} was not supported.");
            }
            return result;
        }
        
        /// <summary>
        /// Accepts a control and sends it to the node.
        /// </summary>
        /// <param name="op">
        /// The operation to execute on the node.
        /// </param>
        /// <remarks>
        /// Use this method to execute a general control object on the server node. This method works
        /// essentially the same way as the client object.
        /// </remarks>

        public async Task<Operation> Execute(Operation op)
        {
            if (Credential != null)
            {
                // A security context already set on the operation is kept. The viewer credential
                // is used only when none is set.
                op.Security = op.Security ?? new ClientSecurityContext(Credential);
            }
            await (await Entry.GetNode()).Execute(op);
            return op;
        }

        /// <summary>
        /// Requests start of the simulator thread.
        /// </summary>
        
        public Task StartSimulator()
        {
            // The start is queued as an event, so ProcessSimulatorStart runs on the object's event
            // processing and not on the caller's thread.
            return QueueEvent(new SimulatorStartEvent()).Task;
        }
        
        #endregion
        #region private ‑ methods
        
        /// <summary>
        /// Explicitly starts the simulator thread.
        /// </summary>
        
        private void ProcessSimulatorStart(SimulatorStartEvent @event)
        {
            // Only the first start creates a wrapper. Repeated requests leave it as it is.
            _simulator ??= CreateSimulator();
        }
        
        /// <summary>
        /// This method connects to a contingent node at a given address to 
        /// return information about the contingent node.
        /// </summary>
        /// <param name="address">
        /// The address of the node that is being queried.
        /// </param>
        /// <returns>
        /// A ContingentNodeResult object that contains the single result of the query.
        /// </returns>
        
        private async Task<ContingentNodeResult> ConvertNode(NetworkAddress address)
        {
            var result = new ContingentNodeResult();
            result.SAddress = address.SAddress;
            // Assumes the address string is at least 8 characters long. A shorter one throws
            // ArgumentOutOfRangeException.
            result.SAddress8 = result.SAddress.Substring(0, 8);
            result.NetworkName = address.NetworkName;
            var resolver = Nodes.GetEntry(address);
            if (resolver != null)
            {
                var sr = await resolver.Status;
                if(sr != null)
                {
                    result.UPN = sr.UPN;
                    // Only the known status kinds are copied. Items of any other type are ignored.
                    foreach (var item in sr.Items)
                    {
                        switch (item)
                        {
                            case NodeStatus ns:
                                result.NumberOfKeys = ns.NumberOfKeys;
                                result.IsConsensusNode = ns.IsConsensusNode;
                                result.NumberOfNodes = ns.NumberOfNodes;
                                result.KeyIdentifier = ns.KeyIdentifier;
                                break;
                            case StorageStatus ss:
                                result.StorageKey = ss.StorageKey.ToBase32();
                                break;
                            case SessionStatus ss:
                                result.ActiveQuota = ss.ActiveQuota;
                                result.BSUsed = ss.BSUsed;
                                break;
                        }
                    }
                }
            }
            // Actions are built even when no status was obtained, from whatever fields are set.
            result.Actions = MB.GetActions(result);
            return result;
        }
        #endregion
        #region private ‑ methods
        
        /// <summary>
        /// Creates a new instance of the contingent simulator wrapper class.
        /// </summary>
        /// <returns>
        /// The ContingentSimulatorWrapper instance that implements the simulator.
        /// </returns>
        /// <remarks>
        /// This method creates an instance of the ContingentSimulatorWrapper class. Use this method
        /// to create and configure your simulator.
        /// </remarks>
        /// <seealso cref="ELNEVAN.Monitoring.ContingentSimulatorWrapper"/>

        private ContingentSimulatorWrapper CreateSimulator()
        {
            return new ContingentSimulatorWrapper();
        }


        #endregion
        class SimulatorStartEvent : WaitableEventTaskBase<int>
        {
        }
        class ConsensusStatisticsEvent : WaitableEventTaskBase<Stream>
        {
        }
        class ConsensusFlowerReader : IContentReader
        {
            /// <summary>
            /// Gets the MIME content type.
            /// </summary>
            
            public string ContentType => "image/svg+xml";
            
            /// <summary>
            /// Gets the consensus statistics data.
            /// </summary>
            
            private ConsensusStatisticsDataSet DataSet { get; }
            
            public ConsensusFlowerReader(ConsensusStatisticsDataSet ds)
            {
                DataSet = ds;
            }
            
            /// <summary>
            /// Reads the flower stream.
            /// </summary>
            /// <param name="destination">
            /// The destination stream.
            /// </param>
            /// <returns>
            /// A task that has been initialized with an empty result.
            /// </returns>
            
            public Task Read(Stream destination)
            {
                // The conversion is synchronous and writes the whole SVG to the destination before
                // the completed task is returned.
                StatisticsConverter.ConvertConsensusStatisticsToFlower(destination, DataSet);
                return Task.FromResult(0);
            }
        }
    }
}
