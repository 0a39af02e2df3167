using MIF.Abstract;
using MIF.Converters;
using MIF.Data;
using MIF.Data.RecordSets;
using MIF.Extensions;
using Common;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace MIF.Monitor
{
    /// <summary>
    /// Provide monitoring information collection from MI agents.
    /// </summary>
    public class MIClient : MISourceBase, IMISource, IMIClient
    {
        /// <summary>
        /// The event issed to the object to request data collection from the endpoint location.
        /// </summary>
        protected class ConnectEvent : WaitableEventTaskBase<string>
        {
            /// <summary>
            /// Gets the destination given to this object instance on event creation.
            /// </summary>
            public string Destination { get; }

            /// <summary>
            /// Creates a new connect event instance with given destination. The destination is a URI string that
            /// corresponds with an MIAgent.
            /// </summary>
            /// <param name="destination">The URI of the destination corresponding with the MIAgent.</param>
            public ConnectEvent(string destination)
            {
                Destination = destination;
            }
        }

        private class DestinationCreatedEvent : EventBase
        {
            public Destination Destination { get; }

            public DestinationCreatedEvent(Destination destination)
            {
                Destination = destination;
            }
        }

        private class DestinationPopulatedEvent : EventBase
        {
            public Destination Destination { get; }

            public DestinationPopulatedEvent(Destination destination)
            {
                Destination = destination;
            }
        }

        private readonly Dictionary<string, Destination> _destinations;
        private readonly WaitableEventQueue<QueryEvent> _pendingqueries;
        private readonly HashSet<Destination> _populating;

        /// <summary>
        /// Get the program name filter that gets passed to the adapter instances.
        /// <para><c>null</c> by default.</para>
        /// </summary>
        public string ProgramFilter { get; }

        private class Populating : StatefulObject.StateBase
        {
        }

        private class Ready : StatefulObject.StateBase
        {
        }

        static MIClient()
        {
            // The registration happens once per process, before any instance is created, so the
            // "pipe" scheme resolves in CreateDriver. The factory is given the URI host and the
            // client's program filter.
            MIAdapterFactory.Instance.RegisterDriver("pipe", (u, p) => new MINamedPipeEnumerator(u.Host, p.ProgramFilter));
        }

        /// <summary>
        /// Create a new <see cref="MIClient"/> object instance. 
        /// </summary>
        /// <param name="programfilter">The program name filter passed to the adapter instances.</param>
        public MIClient(string programfilter = null)
        {
            ProgramFilter = programfilter;
            _destinations = new Dictionary<string, Destination>();
            _pendingqueries = new WaitableEventQueue<QueryEvent>();
            _populating = new HashSet<Destination>();
            // Add event handlers for the known MIClient and base types.
            AddHandler<ConnectEvent>(ProcessConnect);
            AddHandler<DestinationCreatedEvent>(ProcessDestinationCreated);
            AddHandler<DestinationPopulatedEvent>(ProcessPopulateComplete);
            AddHandler<QueryEvent>(ProcessQuery);
            AddHandler<DisposeEvent>(ProcessDispose);
        }

        protected override void OnStateChanged(StatefulObject.StateBase sold, StatefulObject.StateBase snew)
        {
            base.OnStateChanged(sold, snew);

            // Re-queue all of the pending query events when we reach the ready state.
            if (snew is Ready)
                _pendingqueries.Requeue(e => QueueEvent(e));
        }

        private void ProcessConnect(ConnectEvent e)
        {
            Exception error = null;
            try
            {
                // This could throw an ArgumentException or something like that
                var uri = NormalizeDestinationKey(e.Destination);
                // This call only creates and registers the destination; populating it is left to
                // the queued creation event.
                GetDestination(uri, true);
            }
            catch (Exception x)
            {
                error = x;
            }

            e.Complete(error);
        }

        private void ProcessDestinationCreated(DestinationCreatedEvent e)
        {
            Destination destination = e.Destination;
            // Add returns false for a destination that is already populating, so a repeated
            // creation event neither starts a second Populate nor changes state.
            if (_populating.Add(destination))
            {
                // Populate the destination instance.
                destination.Populate().ContinueWith(t => QueueEvent(new DestinationPopulatedEvent(destination)));

                // Go into the populating state if we are not already populating and thus waiting for the initial endpoint list from the endpoint client.
                if (State is Initial || State is Ready)
                    SetState(new Populating());
            }
        }

        private void ProcessPopulateComplete(DestinationPopulatedEvent e)
        {
            Destination destination = e.Destination;
            // Remove the given populated destination from the set of pending populates.
            // Potentially change client state if appropriate.
            if (_populating.Remove(destination))
            {
                // Ready is entered as soon as any populate completes, even while other
                // destinations are still in the populating set.
                if (State is Populating)
                    SetState(new Ready());
            }
        }

        private void ProcessQuery(QueryEvent e)
        {
            bool enqueued = false;
            Exception error = null;
            try
            {
                if (State is Ready)
                    enqueued = QueryRouting(e);
                else if (State is Populating)
                    enqueued = _pendingqueries.Enqueue(e);
                else
                    throw new InvalidOperationException($"E4108-02: MI client query not possible in state [{State}].");
            }
            catch (Exception x)
            {
                error = x;
            }
            // Don't complete the event if we are forwarding it to a child.
            if (!enqueued)
                e.Complete(error);
        }

        private void ProcessDispose(DisposeEvent e)
        {
            // Go to the final state, to release interface resources like endpoint enumerators.
            if (!(State is Final))
                SetState(new Final());
        }

        /// <summary>
        /// Add a new destination to the client by creating "a connect event" and queuing it into the client's event queue.
        /// </summary>
        /// <param name="destination">The destination URI of the destination like the MIAgent.</param>
        /// <returns>The task that can be used to track when the request completes.</returns>
        public Task Connect(string destination)
        {
            return QueueEvent(new ConnectEvent(destination)).Task;
        }

        private Destination CreateDestination(string key, Uri uri)
        {
            var param = new MIAdapterParameters()
            {
                ProgramFilter = ProgramFilter,
            };
            var adapter = MIAdapterFactory.Instance.CreateDriver(uri, param);
            return new Destination(uri, key, adapter);
        }

        /// <summary>
        /// Look up and optionally create a new destination. 
        /// </summary>
        /// <param name="uri">The destination URI.</param>
        /// <param name="createif">Flag signalling event key creation if a destination with the normalized key doesn't already exist.</param>
        /// <returns>The destination corresponding to the normalized destination name, or null if no destination exists and  "createif" is false.</returns>
        private Destination GetDestination(Uri uri, bool createif = false)
        {
            string key = uri.Host.ToLower();
            // See if one already exists.
            if (!_destinations.TryGetValue(key, out var destination) && createif)
            {
                // This adapter instance could throw an exception...
                destination = CreateDestination(key, uri);
                _destinations.Add(key, destination);
                // Trace, log and queue a new destination creation event to build a new destination.
                Trace(Verbose, $"M4857-04: destination {key.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} -> [{destination}].");
                // Population is deferred to a separate event, so Connect completes once the
                // destination is registered, before the agent has listed its contents.
                QueueEvent(new DestinationCreatedEvent(destination));
            }
            return destination;
        }

        private Destination GetDestinationByKey(string key)
        {
            _destinations.TryGetValue(key, out var destination);
            return destination;
        }

        private bool QueryRouting(QueryEvent e)
        {
            // Interpret and use the key of the first segment has to adapt.
            bool enqueued = false;
            MIQueryAnalyzer analyzer = new MIQueryAnalyzer(e.Parameters);
            Trace(ShowIO, $"M4107-07: MI <==== query {analyzer.Path.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}:", analyzer.Query.ToDebugString());
            if (analyzer.NumberOfSegments == 0)
            {
                // Query the client itself.
                e.Result = QuerySelf();
            }
            else
            {
                var query = analyzer.CreateNestedQuery();
                var segment = analyzer.Segments.First();
                // The name "Destinations" is reserved; a host with that exact key can only be
                // reached through the fan-out branch.
                if (segment.Name == "Destinations")
                {
                    // A bare "Destinations" segment lists the registry; deeper paths fan the
                    // nested query out to every destination.
                    if (analyzer.NumberOfSegments == 1)
                    {
                        // Collect all of the destinations is separate independent MIResults in a MIResultSet construction.
                        e.Result = CreateResult().WithRecordSet(GetDestinationsRS());
                    }
                    else
                    {
                        // Run through all of the destinations calling query on each, combining all of the results in a single MIResult object...
                        QueryDestinations(_destinations.Values, query).ContinueWith(t => QueryComplete(e, t, null));
                        enqueued = true;
                    }
                }
                else
                {
                    // Segment names are matched exactly against the lower-cased keys, so a segment
                    // written in upper case finds no destination.
                    var destination = GetDestinationByKey(segment.Name);
                    if (destination != null)
                    {
                        destination.Query(query).ContinueWith(t => QueryComplete(e, t, destination.Key));
                        enqueued = true;
                    }
                    else
                        throw new ArgumentException($"E4106-40: MI client segment {segment.Name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not accepted.");
                }
            }
            return enqueued;
        }

        /// <summary>
        /// Once all of the queries have been completed on the destinations create the top level query result.
        /// </summary>
        /// <param name="cpath">Container path of the top level result.</param>
        /// <param name="t">The task combining all of the destination queries.</param>
        /// <param name="queries">The individual destination query tasks.</param>
        /// <returns>The combined result.</returns>
        private MIResult CollectResults(string cpath, Task<MIResult[]> t, Task<MIResult>[] queries)
        {
            // Create a new result and add all of the destination result objects to it.
            MIResult r = CreateResult(cpath);
            // Only tasks that ran to completion are collected; with the continuations above, that
            // is every destination, including those that failed.
            r.Results = queries.Where(q => q.Status == TaskStatus.RanToCompletion).Select(q => q.Result).ToList();
            // This stays null on success; it is set only if the combined task itself faulted.
            r.ErrorMessage = t.Exception?.ToSummaryString();

            return r;
        }

        /// <summary>
        /// Runs a query against the client itself, returning its collections.
        /// </summary>
        /// <returns>The result listing the client's collections.</returns>
        private MIResult QuerySelf()
        {
            return CreateResult().WithRecordSet(GetCollectionsRS());
        }

        private Task<MIResult> QueryDestinations(IEnumerable<Destination> dlist, MIQuery query)
        {
            // ToArray forces every destination query to start now and fixes the task list, so
            // CollectResults sees the same task instances that WhenAll waited on.
            var dresults = dlist.Select(d => d.Query(query).ContinueWith(t =>
            {
                // Fold the exception, if there is one, into a MIResult object.
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    var cr = t.Result;
                    // The child result is tagged with the destination key, so merged answers can
                    // be told apart even when agents return the same paths.
                    cr.ContainerPath = d.Key;
                    return cr;
                }
                else
                {
                    // A faulted or cancelled destination still produces an entry keyed by its
                    // destination, so one failing agent does not drop the others' answers.
                    var cr = CreateResult(d.Key);
                    cr.ErrorMessage = t.Exception?.ToSummaryString();
                    return cr;
                }
            })).ToArray();
            // cpath: null leaves the top-level result without a container path; each child result
            // carries its own destination key instead. WhenAll never faults here because every
            // per-destination continuation returns a result, so any failure is already folded into
            // a child.
            return Task.WhenAll(dresults).ContinueWith(t => CollectResults(cpath: null, t, dresults));
        }

        private MIRecordSet GetCollectionsRS()
        {
            return MIRecordSetFactory.CreateCollection(new MICollection("Destinations"));
        }

        private MIRecordSet GetDestinationsRS()
        {
            return MIRecordSetFactory.Create<MIDestination>("Destinations", _destinations.Values.Select(ConvertToMI), MIRecordSetFlags.None);
        }

        private MIDestination ConvertToMI(Destination argument)
        {
            return new MIDestination()
            {
                Key = argument.Key,
                Kind = argument.Enumerator.GetType().Name,
                Status = "connected",
                Scheme = argument.Location.Scheme,
                Location = argument.Location.ToString(),
                ManagementDomainID = MIManager.Instance.ManagementDomainID,
            };
        }

        private Uri NormalizeDestinationKey(string argument)
        {
            // Don't think we should resolve the destination in this function because it will be resolved when a connection is being prepared to connect to it.
            if (argument == "." || argument == null)
                argument = "pipe://" + Environment.MachineName;
            if (!Uri.TryCreate(argument, UriKind.Absolute, out var uri))
                throw new ArgumentException($"E4865-24: MI adapter URI {argument.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} parsing failed.");
            // The host is required because it becomes the destination key and the pipe driver's
            // target.
            if (String.IsNullOrEmpty(uri.Host))
                throw new ArgumentException($"E4865-25: MI adapter URI {argument.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} malformed, missing hostname.");
            return uri;
        }

        private class Destination
        {
            public string Key { get; }

            public DateTime LastPopulated { get; set; }

            public IMIEnumerator Enumerator { get; }

            public Uri Location { get; }

            public Destination(Uri uri, string key, IMIEnumerator enumerator)
            {
                Location = uri ?? throw new ArgumentNullException(nameof(uri));
                Key = key ?? throw new ArgumentNullException(nameof(key));
                Enumerator = enumerator ?? throw new ArgumentNullException(nameof(enumerator));
            }

            public Task Populate() => Enumerator.Populate();

            public Task<MIResult> Query(MIQuery query) => Enumerator.Query(query);
        }
    }
}
