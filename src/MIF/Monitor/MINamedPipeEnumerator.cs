/*
 * Finds local processes whose names match a wildcard filter, keeps one named-pipe proxy per
 * process id, and answers queries about those proxies. All work runs as events on the base class's
 * queue. Populate queues a PopulateEvent, which scans processes, creates proxies for new matches
 * and disposes proxies whose process is gone. A single-shot one-second timer queues a TickEvent,
 * which repopulates and ticks every proxy. Proxy state changes come back as events that keep a
 * program-name index current and release waiting Populate callers once no proxy is un-ready.
 */
using MIF.Converters;
using MIF.Data;
using MIF.Data.RecordSets;
using System.Timers;
using Common;

using Timer = System.Timers.Timer;
using MIF.Abstract;
using Common.Stateful;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using System.Security.Principal;
using System.Runtime.ExceptionServices;

namespace MIF.Monitor
{
   public class MINamedPipeEnumerator : MIF.Abstract.MISourceBase, IMIEnumerator
   {
      /// <summary>
      /// Semicolon-separated wildcard patterns; the constructor appends these after any
      /// caller-supplied filter.
      /// </summary>
      public string ProcessNameFilterDefault => "runtest;quasadex.console;brivotec*;dorleria.*;TermLog2WB;Techlog*;vxcoin*;cune*;cuho*;dotnet;dratavel.*";

      /// <summary>
      /// Host name of this computer
      /// </summary>
      public string HostName { get; }

      public IEnumerable<MINamedPipeProxy> Proxies => GetProxies();

      public IEnumerable<MINamedPipeProxy> Connectors => GetProxies(p => p.IsConnected);

      public string ProcessNameFilter { get; }

      protected Regex ProcessFilter => _processfilter.Value;

      public MINamedPipeEnumerator(string hostname = null, string programfilter = null)
      {
         HostName = hostname ?? Environment.MachineName;

         // A null programfilter concatenates as empty, so in that case the combined list starts
         // with a bare semicolon before the defaults.
         ProcessNameFilter = programfilter + ";" + ProcessNameFilterDefault;

         _proxies = new Dictionary<int, MINamedPipeProxy>();
         // Lazy, so the regex is built on first use, after ProcessNameFilter has been assigned
         // above.
         _processfilter = new Lazy<Regex>(ValidateProcessNameFilter);
         _populationwaiters = new WaitableEventQueue<PopulateEvent>();
         _namedproxies = new Dictionary<string, MINamedPipeProxy>();
         _polltimer = new Timer(1000);

         // Each event type has exactly one handler; the base class dispatches queued events to
         // these methods.
         AddHandler<PopulateEvent>(ProcessPopulate);
         AddHandler<ProxyStateChangedEvent>(ProcessProxyStateChanged);
         AddHandler<DisposeEvent>(ProcessDispose);
         AddHandler<QueryEvent>(ProcessQuery);
         AddHandler<TickEvent>(ProcessTick);

         _polltimer.Elapsed += (sender, args) => QueueEvent(new TickEvent());
         // With AutoReset off, each Elapsed fires once; ProcessPopulate re-enables the timer, so
         // ticks chain as tick, populate, re-arm, about one second apart.
         _polltimer.AutoReset = false;
      }

      public override string ToString()
         => "MI-NP-Enum(" + HostName + ")";

      protected bool ShowProxies => Verbose;

      #region Implementation

      #region Private Events and Observer

      /// <summary>
      /// Waitable event whose task is returned by Populate; its completion may be deferred through
      /// _populationwaiters.
      /// </summary>
      class PopulateEvent : WaitableEventTaskBase<int>
      {
      }

      /// <summary>
      /// Holds PopulateEvents whose completion waits until every proxy reports ready.
      /// </summary>
      readonly private WaitableEventQueue<PopulateEvent> _populationwaiters;

      /// <summary>
      /// Event type (not just mailbox) that indicates connector proxy has changed states.
      /// 
      /// Used by MINamedPipeEnumerator.ProcessPopulate to wire connector proxy state transitions
      /// for timely update of source readiness.
      /// </summary>
      class ProxyStateChangedEvent : EventBase
      {
         public readonly MINamedPipeProxy Proxy;
         public ProxyStateChangedEvent(MINamedPipeProxy proxy)
         {
            Proxy = proxy;
         }
      }

      class TickEvent : EventBase
      {
      }
      #endregion

      /// <summary>
      /// Support for process filter.
      /// </summary>
      readonly Lazy<Regex> _processfilter;

      readonly Timer _polltimer;

      /// <summary>
      /// Produce the process filter from the environment settings.
      /// </summary>
      /// <returns></returns>
      Regex ValidateProcessNameFilter()
      {
         var re = Common.WildcardFactory.BuildWildcardsFromList(ProcessNameFilter);

         Trace(Verbose,
            "R5005-08: using [ProcessNameFilter]:",
            re.ToString());

         return re;
      }

      /// <summary>
      /// Runs one population pass and either completes the event at once or parks it until the
      /// pending proxies settle.
      /// </summary>
      void ProcessPopulate(PopulateEvent e)
      {
         bool registered = false;
         Exception exception = null;

         try
         {
            PopulateWork();

            // If any proxy is not yet ready, the caller's task stays open;
            // ProcessProxyStateChanged completes it later.
            if (AreProxiesPending())
            {
               // Divert completion into monitoring loop
               _populationwaiters.Enqueue(e);
               registered = true;
            }

            // Arms the poll timer here, which both starts and keeps alive the periodic tick loop.
            if (!_polltimer.Enabled)
            {
               _polltimer.Enabled = true;
            }
         }
         catch (Exception ex)
         {
            exception = ex;
         }

         // Completes outside the catch block, passing null on success or the captured exception on
         // failure.
         if (!registered)
         {
            // Don't throw while processing other events
            e.Complete(exception);
         }
      }

      void ProcessProxyStateChanged(ProxyStateChangedEvent e)
      {
         Trace(ShowProxies,
            "M4125-19: MI/NPE proxy " + e.Proxy.PID
            + (e.Proxy.IsConnected ? " connected" : null)
            + (e.Proxy.IsReady ? " ready" : null)
            + (e.Proxy.Error != null ? " failed" : null));

         // Only proxies whose remote status reports a program name take part in the name index.
         var pname = e.Proxy.RemoteStatus?.ProgramName;

         if (pname != null)
         {
            lock (_namedproxies)
            {
               if (e.Proxy.IsReady)
               {
                  Trace(Verbose,
                     "U4857-03: named proxy " + pname.Quote() + " -> [" + e.Proxy?.ToString() + "]  is ready ...");
                  // A later ready proxy with the same program name replaces the earlier entry.
                  _namedproxies[pname] = e.Proxy;
               }
               else if (_namedproxies.TryGetValue(pname, out var named) && named == e.Proxy)
               {
                  _namedproxies.Remove(pname);
               }
            }
         }

         // Complete task when no connector proxies are pending
         if (!AreProxiesPending())
         {
            // Releases the parked Populate waiters once no proxy remains un-ready.
            _populationwaiters.Complete();
         }
      }

      void ProcessQuery(QueryEvent e)
      {
         bool suspended = false;
         Exception exception = null;

         try
         {
            // True means a continuation now owns completion of e; false means it must be completed
            // here.
            suspended = QueryDispatch(e);
         }
         catch (Exception ex)
         {
            exception = ex;
         }

         if (!suspended)
         {
            // Complete now but not in an exception context
            e.Complete(exception);
         }
      }

      /// <summary>
      /// Each tick triggers a fresh population pass and lets every proxy do its periodic work.
      /// </summary>
      void ProcessTick(TickEvent e)
      {
         // Queue a population event such that new proxies will appear
         QueueEvent(new PopulateEvent());

         // Proxies returns a snapshot list, so the loop does not hold the _proxies lock while
         // calling OnTick.
         foreach (var proxy in Proxies)
         {
            proxy.OnTick();
         }
      }

      void ProcessDispose(DisposeEvent e)
      {
         // Guarded by the Final state, so a second DisposeEvent does nothing.
         if (State is not Final)
         {
            lock (_proxies)
            {
               foreach (var proxy in _proxies.Values)
               {
                  proxy.Dispose();
               }
               _proxies.Clear();
            }

            SetState(new Final());
         }
      }


      readonly Dictionary<int, MINamedPipeProxy> _proxies;
      readonly Dictionary<string, MINamedPipeProxy> _namedproxies;

      protected override void Dispose(bool disposing)
      {
         // The timer is disposed after the base disposal, which stops further TickEvents from
         // being queued.
         base.Dispose(disposing);
         _polltimer.Dispose();
      }

      /// <summary>
      /// Evaluate to true if there are connector proxies not in the ready state.
      /// </summary>
      /// <returns></returns>
      bool AreProxiesPending()
      {
         // Must be called from the event-processing context.
         Assert(IsProcessing, null);

         lock (_proxies)
         {
            // Example: with two proxies, one of them not ready, this returns true; with no proxies
            // it returns false.
            return _proxies.Values.Any(e => !e.IsReady);
         }
      }

      #region Query
      /// <summary>
      /// Routes the query on its first path segment and returns true when the reply will arrive
      /// asynchronously.
      /// </summary>
      bool QueryDispatch(QueryEvent e)
      {
         var suspended = false;

         var query = new MIQueryAnalyzer(e.Parameters);

         Trace(ShowIO,
            "M4108-05: MI <==== query "
            + query.Path.Quote());

         // An empty path yields this enumerator's own record plus a collection record naming
         // "Connectors".
         if (query.NumberOfSegments == 0)
         {
            // Query self ...
            e.Result = QuerySelf();
         }
         else
         {
            var firstname = query.Names.First();

            // The nested query holds the remaining segments and is forwarded to a proxy or to the
            // connectors.
            var next = query.CreateNestedQuery();
            MINamedPipeProxy? proxy = null;

            switch (firstname)
            {
               case "Connectors":
                  e.Result = CreateResult()
                     .WithRecordSet(GetConnectorsRS());
                  break;
               case "Processes":
                  QueryProcesses(e, next).ContinueWith(t => QueryComplete(e, t));
                  suspended = true;
                  break;
               default:
                  // A numeric segment such as "1234" is looked up as a process id; any other name
                  // is looked up in the program-name index.
                  if (int.TryParse(firstname, out var pid))
                  {
                     if (_proxies.TryGetValue(pid, out proxy))
                     {
                        // Leaves the switch with proxy set, so the query is forwarded below.
                        break;
                     }

                     throw new ArgumentException(
                        "E4108-09: MI enumerator did not find the given proxy.");
                  }
                  else if (!_namedproxies.TryGetValue(firstname, out proxy))
                  {
                     throw new ArgumentException(
                        "E4108-08: MI enumerator expected process identifier or program-name, got "
                        + firstname.Quote() + ".");
                  }
                  break;
            }

            if (proxy != null)
            {
               // firstname is passed to QueryComplete along with the proxy's reply for e.
               proxy.Query(next).ContinueWith(t => QueryComplete(e, t, firstname));
               suspended = true;
            }
         }

         return suspended;
      }

      MIResult QuerySelf()
         => CreateResult()
                 .WithRecordSet(MIRecordSetFactory.CreateSelf(GetSelfMI()))
                 .WithRecordSet(GetCollectionsRS());

      MIEnumerator GetSelfMI()
      {
         return new MIEnumerator()
         {
            Implementation = GetType().FullName,
            ManagementDomainID = MIManager.Instance.ManagementDomainID,
            OSVersion = Environment.OSVersion.VersionString,
            HostName = Environment.MachineName,
         };
      }

      Task<MIResult> QueryProcesses(QueryEvent e, MIQuery query)
      {
         // Gather results from queries of each connector that
         // has a ProgramName response.
         var queries = Connectors.Select(c => c.Query(query)).ToArray();

         return Task.WhenAll(queries)
            .ContinueWith((t) =>
            {
               var result = CreateResult();

               // Queries that faulted are dropped, so the result can hold fewer entries than there
               // were connectors.
               result.Results = queries
                  .Where(q => q.Exception == null)
                  .Select(q => q.Result)
                  .ToList();

               return result;
            });
      }

      MIRecordSet GetCollectionsRS()
      {
         return MIRecordSetFactory
                  .CreateCollection(new MICollection("Connectors"));
      }

      /// <summary>
      /// Lists the connected proxies ordered by SourceKey, which is the program name when known,
      /// otherwise the pid.
      /// </summary>
      MIRecordSet GetConnectorsRS()
         => MIRecordSetFactory.Create("Connectors",
            Proxies
            .Where(p => p.IsConnected)
            .Select(p => ConvertToConnectorMI(p))
            .OrderBy(p => p.SourceKey));

      MIConnector ConvertToConnectorMI(MINamedPipeProxy p)
      {
         return new()
         {
            SourceKey = p.RemoteStatus?.ProgramName ?? p.PID.ToString(),
            ProcessID = p.PID,
            ProgramName = p.RemoteStatus?.ProgramName,
            MemorySize = p.Process.PrivateMemorySize64,
            ProcessName = p.Process.ProcessName,
            StartTime = p.StartTime,
         };
      }

      #endregion

      #endregion

      #region Public Methods

      /// <summary>
      /// Initiate population of proxy list (non-blocking)
      /// </summary>
      public Task Populate()
      {
         return QueueEvent(new PopulateEvent()).Task;
      }

      void PopulateWork()
      {
         Trace(Verbose,
            "M4318-01: populate process filter "
            + ProcessNameFilter.Quote() + ".");

         // Every running process is listed, then kept only if its name matches the lazily built
         // filter regex.
         var processes = System.Diagnostics.Process.GetProcesses()
                                    .Where(p => ProcessFilter.IsMatch(p.ProcessName))
                                    .ToArray();

         foreach (var p in processes)
         {
            Trace(Verbose, "-) " + p.ProcessName.PadRight(50) + " " + p.Id);

            // Creates and starts a proxy only for pids not already tracked; existing proxies are
            // reused.
            GetProxy(p.Id, p);
         }

         lock (_proxies)
         {
            // Close processes that have exited ...
            var affectedpids = new HashSet<int>(processes.Select(e => e.Id));

            // Pids no longer among the matching processes are materialized into a list first, so
            // the dictionary can be modified inside the loop.
            foreach (var pid in _proxies.Keys.Where(p => !affectedpids.Contains(p)).ToList())
            {
               Trace(ShowProxies,
                  "M4125-17: MI/NPE process " + pid + " closed ...");

               var proxy = _proxies[pid];

               // Removal should be immediate, because of pid may be reused soon
               _proxies.Remove(pid);
               proxy.Dispose();
            }
         }
      }

      public static string GetPipeNameFromPID(int pid)
         => MIPipeNameGenerator.GetPipeName(pid);

      #endregion

      IEnumerable<MINamedPipeProxy> GetProxies(Func<MINamedPipeProxy, bool>? filter = null)
      {
         // A null filter selects every proxy.
         filter ??= _ => true;

         lock (_proxies)
         {
            // Copied to a list under the lock so callers can iterate without holding it.
            return _proxies.Values.Where(filter).ToList();
         }
      }

      MINamedPipeProxy GetProxy(int pid, System.Diagnostics.Process process)
      {
         MINamedPipeProxy entry;

         var added = false;

         lock (_proxies)
         {
            if (!_proxies.TryGetValue(pid, out entry))
            {
               // Get next proxy available, but don't close connection
               // until Dispose is called.

               entry = new MINamedPipeProxy(pid, GetPipeNameFromPID(pid), process);
               _proxies.Add(pid, entry);

               Trace(ShowProxies,
                  "M4125-18: MI/NPE proxy " + pid
                  + " created.");

               added = true;
            }
         }

         // Subscribes and starts outside the lock; the handler only queues an event, so state
         // changes are handled on the event queue rather than on the proxy's thread.
         if (added)
         {
            entry.StateChanged += (sender, args) =>
            {
               QueueEvent(new ProxyStateChangedEvent(entry));
            };

            entry.Start();
         }

         return entry;
      }
   }
}
