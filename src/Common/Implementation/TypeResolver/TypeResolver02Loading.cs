/*
 * Drives the loading of assemblies through the state machine. A PopulateEvent that arrives before
 * Ready starts the run from Initial and is parked. Entering Analyzing queues AnalyzeEvent, and
 * entering Loading queues LoadStartEvent, whose handler scans the filtered assemblies and queues
 * LoadCompleteEvent, which moves the resolver to Applying. When Ready is reached, every parked
 * PopulateEvent is completed at once. Assemblies loaded later arrive as AssemblyLoadedEvent and
 * are scanned in Loading, Applying or Ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;

namespace Common.Implementation.TypeResolver
{
    internal abstract class TypeResolver02Loading : TypeResolver01State
    {
        private readonly WaitableEventQueue<PopulateEvent> _waiters;
        private readonly HashSet<Assembly> _preloadedassemblies;
        private readonly HashSet<Assembly> _analyzedassemblies;

        /// <summary>
        /// Returns a fresh list, so later additions do not show up in a list already handed out.
        /// </summary>
        public override IEnumerable<Assembly> AssembliesAnalyzed => _analyzedassemblies.ToList();

        public bool WasLoaded { get; private set; } = false;

        public TypeResolver02Loading()
        {
            _waiters = new WaitableEventQueue<PopulateEvent>();

            _preloadedassemblies = new HashSet<Assembly>();
            _analyzedassemblies = new HashSet<Assembly>();

            this.AddHandler<LoadStartEvent>(ProcessLoadStart);
            this.AddHandler<AssemblyLoadedEvent>(ProcessAssemblyLoaded);
            this.AddHandler<LoadCompleteEvent>(ProcessLoadCompleted);
            this.AddHandler<PopulateEvent>(ProcessPopulate);
        }

        

        protected override void OnStateChanged(ResolverState sold, ResolverState snew)
        {
            base.OnStateChanged(sold, snew);

            if (snew is Analyzing)
            {
                this.QueueEvent(new AnalyzeEvent());
            }
            else if (snew is Loading)
            {
                this.QueueEvent(new LoadStartEvent());
            }
            else if (snew is Ready)
            {
                // Releases every waiting PopulateEvent once the resolver is ready; later ones are
                // completed directly by ProcessPopulate.
                this._waiters.Complete(null, null);
            }
        }

        protected void StartLoading()
        {
            if (this.State is Initial)
            {
                this.SetState(new Analyzing());
            }
        }

        protected void ReportAssemblyPreloaded(Assembly assembly)
        {
            this._preloadedassemblies.Add(assembly);
        }
        protected void ReportAssemblyAnalyzed(Assembly assembly)
        {
            this._analyzedassemblies.Add(assembly);
        }

        protected bool ResolverAssemblyFilter(Assembly assembly)
        {
            string name = assembly.GetName().Name;
            // Skips assemblies by name prefix. The prefixes containing a dot match only names with
            // that dot, so an assembly named exactly System passes while System.Linq is skipped.
            return !name.StartsWith("System.")
                && !name.StartsWith("Microsoft.")
                && !name.StartsWith("Newtonsoft.")
                && !name.StartsWith("Jint")
                && !name.StartsWith("quasadex.ui.");
        }

        private void ProcessLoadStart(LoadStartEvent e)
        {
            
            var watch = new Stopwatch();

            int numassembliesloaded = 0;
            watch.Start();
            // OnAssemblyLoaded is handed to the inquiry, so assemblies it reports later come back
            // as AssemblyLoadedEvent.
            var assemblies = CommonAssemblyManager.Instance.InquiryAssemblies(OnAssemblyLoaded).ToArray();

            if (Verbose)
            {
                Log.CreateDebug().WithHeader("M2396-45: PTR assembly inquiry after {0:0.000}s.", watch.Elapsed.TotalSeconds)
                    .WithData(assemblies.ToSeparatorList("\n"))
                    .Submit();
            }

            foreach (var assembly in assemblies.Where(ResolverAssemblyFilter))
            {
                // An assembly is scanned unless the preload succeeded and already covered it;
                // after a failed preload, every filtered assembly is scanned, even ones reported
                // as preloaded.
                if (!this.PreloadWasSuccessful || !_preloadedassemblies.Contains(assembly))
                {
                    ProcessAssembly(assembly);
                    numassembliesloaded++;
                }
            }

            watch.Stop();
            if (Verbose)
            {
                Log.Debug(
                    "M2270-12: {0}",
                    "PTR assembly scan took " + watch.Elapsed.TotalSeconds.ToString("0.000") + "s, loaded " +
                     this.NumberOfTypes.ToString() + " types, scanned " + numassembliesloaded.ToString() + " assemblies, " +
                     this.NumberOfFactoryInterfaces.ToString() + " factory interface(s).");
            }

            this.QueueEvent(new LoadCompleteEvent());
        }

        private void ProcessLoadCompleted(LoadCompleteEvent e)
        {
            if (this.State is Loading)
            {
                this.WasLoaded = true;

                this.SetState(new Applying());
            }
        }

        private void ProcessPopulate(PopulateEvent e)
        {
            if (this.State is Ready)
            {
                e.Complete(null);
            }
            else
            {
                // Only the first populate request changes state, because StartLoading acts only in
                // Initial; later requests just wait in the queue.
                this.StartLoading();

                this._waiters.Enqueue(e);
            }
        }

        /// <summary>
        /// Assemblies reported after the load inquiry are scanned here once loading has begun.
        /// </summary>
        private void ProcessAssemblyLoaded(AssemblyLoadedEvent e)
        {
            // Assemblies reported while Initial or Analyzing are dropped.
            if (this.State is Loading || this.State is Applying || this.State is Ready)
            {
                this.ProcessAssembly(e.Assembly);
            }
        }

        private void OnAssemblyLoaded(Assembly assembly)
        {
            this.QueueEvent(new AssemblyLoadedEvent(assembly));
        }
    }
}
