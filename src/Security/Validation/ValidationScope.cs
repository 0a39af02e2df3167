using System;
using System.Threading;

namespace Security.Validation
{
    /// <summary>
    ///     Define a scope of validation.
    /// </summary>
    /// <remarks>
    ///     The scope is bound to the current thread.
    /// </remarks>
    public class ValidationScope : IDisposable
    {
        /// <summary>
        /// ThreadLocal gives each thread its own chain of nested scopes, and scopes on other
        /// threads never see its events.
        /// </summary>
        private static readonly ThreadLocal<ValidationScope> _current = new ThreadLocal<ValidationScope>();

        private bool _disposed;
        private ValidationScope _previous;

        public ValidationScope()
        {
            // The enclosing scope is kept so disposal restores it and undecided events can pass
            // outward to it.
            _previous = _current.Value;
            _current.Value = this;
        }

        /// <summary>
        ///     Gets the current scope.
        /// </summary>
        public static ValidationScope Current => _current.Value;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     The event that append when an imported key cannot be validated.
        /// </summary>
        public event ValidationEventHandler ValidateUntrustedKey;

        protected virtual void Dispose(bool disposing)
        {
            // The guard makes a repeated Dispose a no-op. Scopes should be disposed in reverse
            // order of creation so Current returns to the enclosing one.
            if (!_disposed)
            {
                _disposed = true;
                _current.Value = _previous;
            }
        }

        internal static void TriggerUntrustedKeyEvent(ValidationEventArgs e)
        {
            if (Current != null)
                Current.DispatchUntrustedKeyEvent(e);
        }

        private void DispatchUntrustedKeyEvent(ValidationEventArgs e)
        {
            if (ValidateUntrustedKey != null)
                ValidateUntrustedKey(this, e);
            // When no handler here allowed trust, the same args go to the enclosing scope, up to
            // the outermost one.
            if (!e.AllowTrust && _previous != null)
                _previous.DispatchUntrustedKeyEvent(e);
        }
    }
}
