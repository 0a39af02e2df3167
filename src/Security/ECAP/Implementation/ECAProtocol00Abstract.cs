/*
 * Declares the abstract surface that the ECAP protocol layers build on: role, principals,
 * ephemeral keys R1 and R2, shared Secret, sequence counters and state. It adds a numeric id for
 * each instance, used in ToString, plus trace helpers gated by the IO and verbose trace flags, and
 * the dispose pattern. Each class in the Implementation chain derives from the one before it and
 * overrides OnParameterSet, so parameter handling passes down to this base, which rejects any key
 * it reaches by returning false.
 */
using Common;
using Security.Diagnostics;
using Security.ECAP.Elements;
using Security.Interfaces;

namespace Security.ECAP.Implementation
{
    abstract class ECAProtocol00Abstract : ISecurityProtocolTerminal
    {
        private readonly int _id;
        /// <summary>
        /// _idseed is shared by all instances. Interlocked.Increment keeps ids distinct across
        /// threads, and the first instance gets 1.
        /// </summary>
        private static int _idseed = 0;

        public abstract SecurityProtocolDisposition Disposition { get; }

        public abstract object Identifier { get; }

        public abstract bool IsClient { get; }

        public abstract ISecurityPrincipal Local { get; }

        protected abstract ISecurityProtocolProtection Protection { get; }

        public abstract object ProtectionSelector { get; }

        public abstract ISecurityPrincipal Remote { get; }

        public abstract Key R1 { get; protected set; }

        public abstract Key R2 { get; protected set; }

        protected abstract long SequenceInput { get; }

        protected abstract long SequenceOutput { get; }

        public abstract Key Secret { get; protected set; }

        protected abstract IServiceProvider SP { get; }

        protected abstract ProtocolState State { get; }

        public abstract byte[] Tweak { get; set; }

        protected bool WasDisposed { get; private set; }

        protected bool ShowIO => ClassTrace.IsTraceEnabled(typeof(ECAProtocolIOTraceFlag));

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(ECAProtocolVerboseTraceFlag));

        protected bool ShowStore => Verbose;

        public abstract void SetParameter(string key, object value);

        public abstract object Start();

        public abstract object Process(object m);

        public abstract object GetResult(string key);

        protected abstract void ProcessProtectionSelector(ProtectionSelectorElement selector);

        /// <summary>
        /// Produces names such as ECAProtocolServer(3), which prefix each trace line.
        /// </summary>
        public override string ToString()
        {
            return GetType().Name + "(" + _id + ")";
        }

        protected void Warning(string message)
        {
            Common.Log.Warning("{0}", message);
        }


        /// <summary>
        /// Logs only when the condition holds; the overload below passes the verbose flag as the
        /// condition.
        /// </summary>
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        protected void Trace(string message, params object[] data)
        {
            Trace(Verbose, message, data);
        }

        protected void TraceReceive(object m)
        {
            if (ShowIO)
                Log.Debug($"[{ToString()?.PadRight(30)}] ==> {SequenceInput,-3} {m.GetType().Name}");
        }

        /// <summary>
        /// Prints SequenceOutput minus one, so a counter of 5 shows as 4.
        /// </summary>
        protected void TraceSend(object m)
        {
            if (ShowIO)
                Log.Debug($"[{ToString()?.PadRight(30)}] <== {SequenceOutput - 1,-3} {m.GetType().Name}");
        }

        protected ECAProtocol00Abstract()
        {
            _id = Interlocked.Increment(ref _idseed);
        }


        #region IDisposable impl.

        /// <summary>
        /// WasDisposed is set only after Dispose(true) has run, so overrides still see false while
        /// they clean up.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            WasDisposed = true;
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion

        /// <summary>
        /// Returning false means the key was not handled, and ECAProtocol02Parameters turns that
        /// into an ArgumentException.
        /// </summary>
        protected virtual bool OnParameterSet(string key, object value)
        {
            return false;
        }
    }
}
