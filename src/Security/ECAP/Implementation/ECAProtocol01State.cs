/*
 * Holds the current protocol state and provides the only way to change it, tracing each transition
 * when verbose tracing is on.
 */
using Security.ECAP.States;

namespace Security.ECAP.Implementation
{
    /// <summary>
    ///   Provides state management for ECAP protocol implementation.
    /// </summary>
    abstract class ECAProtocol01State : ECAProtocol00Abstract
    {
        private ProtocolState _state;

        protected sealed override ProtocolState State
        {
            get { return _state; }
        }

        /// <summary>
        /// Only Initial-derived states, such as ServerInitial, are accepted at construction.
        /// </summary>
        protected ECAProtocol01State(ProtocolState initialstate)
        {
            if (!(initialstate is Initial))
                throw new ArgumentException("E2197-14: initial protocol state required.");
            _state = initialstate;
        }

        protected void SetState(ProtocolState snew)
        {
            // The comparison is by reference, so passing a new instance always replaces the state,
            // even when it has the same type.
            if (_state != snew)
            {
                Trace($"state [{_state,-30}] ----> [{snew}]");
                _state = snew;
            }
        }
    }
}
