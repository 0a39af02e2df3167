using System;
using System.Linq;
using System.Threading;

namespace Common.Logging
{
    /// <summary>
    /// Hands submitted log messages to its followers. Default is the application-wide context.
    /// Constructing a context (see <see cref="LogContextFactory"/>) makes it Current for the
    /// calling flow until it is disposed; unless it is exclusive, it passes its messages on to the
    /// context that was current before.
    /// </summary>
    public class LogContext : IDisposable
    {
        private static readonly AsyncLocal<LogContext> _current = new AsyncLocal<LogContext>();
        private readonly LogContext _parent;
        private readonly object _lockobj = new object();
        private readonly LogMessageSubmitOptions _options = new LogMessageSubmitOptions();
        /// <summary>
        /// Replaced, never changed, on AddFollower, so Submit reads it without the lock.
        /// </summary>
        private ILogFollower[] _followers = new ILogFollower[0];

        public static LogContext Default { get; } = new LogContext();

        /// <summary>
        /// The innermost context of the calling flow, else Default.
        /// </summary>
        public static LogContext Current => _current.Value ?? Default;

        private LogContext()
        {
            MinimumSeverity = LogSeverity.debug;
        }

        /// <summary>
        /// Takes Application, MachineName and MinimumSeverity from the current context and
        /// becomes the current one.
        /// </summary>
        public LogContext(bool exclusive, object context)
        {
            _parent = Current;
            IsExclusive = exclusive;
            Context = context;
            Application = _parent.Application;
            MachineName = _parent.MachineName;
            MinimumSeverity = _parent.MinimumSeverity;
            _current.Value = this;
        }

        /// <summary>
        /// An exclusive context keeps its messages from the context it was created in.
        /// </summary>
        public bool IsExclusive { get; }

        /// <summary>
        /// The object given at construction.
        /// </summary>
        public object Context { get; }

        /// <summary>
        /// Copied into each message created while this context is current.
        /// </summary>
        public string Application { get; set; }

        public string MachineName { get; set; }

        /// <summary>
        /// Messages of a lower severity reach none of the followers of this context.
        /// </summary>
        public LogSeverity MinimumSeverity { get; set; }

        /// <summary>
        /// A follower that was added already is not added twice.
        /// </summary>
        public void AddFollower(ILogFollower follower)
        {
            lock (_lockobj)
            {
                if (!_followers.Contains(follower))
                {
                    _followers = _followers.Append(follower).ToArray();
                }
            }
        }

        public void Submit(ILogMessage message)
        {
            if (message.Severity >= MinimumSeverity)
            {
                foreach (var follower in _followers)
                {
                    follower.Submit(message, _options);
                }
            }

            if (!IsExclusive && _parent != null)
            {
                _parent.Submit(message);
            }
        }

        /// <summary>
        /// Makes the context that was current at construction current again.
        /// </summary>
        public void Dispose()
        {
            if (_current.Value == this)
            {
                _current.Value = _parent;
            }
        }
    }
}
