using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Common.Logging
{
    /// <summary>
    /// This class is the default instance of a message placed onto the current log.
    /// </summary>
    internal class BasicLogMessage : ILogMessageTemplate, ILogMessage
    {
        private readonly List<ILogMessageContent> _content = new List<ILogMessageContent>();
        private static readonly string _origin;

        /// <summary>
        /// Computed once per process. The text "quasadex:machine:&lt;machine&gt;:pid:&lt;id&gt;" is
        /// hashed with SHA-256 and Base32-encoded, so every message from one process shares the
        /// same Origin.
        /// </summary>
        static BasicLogMessage()
        {
            // Create the origin which identifies the machine + process instance.
            _origin = new[] { "quasadex:machine", System.Environment.MachineName, "pid", Process.GetCurrentProcess().Id.ToString() }
                .ToSeparatorList(":").ToSHA256().ToBase32();
        }

        public BasicLogMessage()
        {
            Origin = _origin;
            Severity = LogSeverity.none;
            Context = new object[0];

            // 32 random bytes (256 bits) from the cryptographic generator make a collision between
            // keys improbable.
            var random = new byte[32];
            RandomNumberGenerator.Create().GetBytes(random);
            Key = random.ToBase32();

            // Without a current LogContext, Application and MachineName stay null. The
            // machine-name fallback applies only inside this block.
            var context = LogContext.Current;
            if (context != null)
            {
                Application = context.Application;
                MachineName = context.MachineName;
                // Falls back to the local machine name when the context gives none.
                MachineName = MachineName ?? Environment.MachineName;
            }

            // Set the static thread and process identifiers.
            ProcessIdentifier = Process.GetCurrentProcess().Id.ToString();
            // Records the thread that constructs the message, which is not necessarily the thread
            // that submits it.
            ThreadIdentifier = Thread.CurrentThread.ManagedThreadId.ToString();

        }

        /// <summary>
        /// Copies identity fields, including Key and Origin, so the copy matches the source instead
        /// of getting a new key.
        /// </summary>
        public BasicLogMessage(ILogMessage message)
        {
            Application = message.Application;
            AddContents(message.Body);
            EventCode = message.EventCode;
            EventTime = message.EventTime;
            Header = message.Header;
            Key = message.Key;
            MachineName = message.MachineName;
            Origin = message.Origin;
            ProcessIdentifier = message.ProcessIdentifier;
            Sequence = message.Sequence;
            Severity = message.Severity;
            Source = message.Source;
            ThreadIdentifier = message.ThreadIdentifier;
            Context = (message as ILogMessageTemplate)?.Context ?? new object[0];
        }

        #region Interface ILogMessageTemplate

        /// <summary>
        /// The name of the application generating log messages.
        /// </summary>
        public string Application { get; set; }

        /// <summary>
        /// The uniquely generated key for the initialized log message template.  
        /// This value is generated at instantiation by high entropy 
        /// pseudorandom number generation and is unique at least probabilistically.
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// Produce the full event code for the event.
        /// </summary>
        public string EventCode { get; set; }

        /// <summary>
        /// The time that the log message was generated.
        /// </summary>
        public DateTime EventTime { get; set; }

        /// <summary>
        /// An unspecifc value indicating the origin of the message.
        /// </summary>
        public string Origin { get; set; }

        /// <summary>
        /// The severity of the message.
        /// </summary>
        public LogSeverity Severity { get; set; }

        public string Header { get; set; }

        public string Source { get; set; }

        public string MachineName { get; set; }

        public string ProcessIdentifier { get; set; }

        public string ThreadIdentifier { get; set; }

        /// <summary>
        /// Returns a new array on every read. Changes to it do not reach the message.
        /// </summary>
        public ILogMessageContent[] Body => _content.ToArray();

        public object[] Context { get; set; }

        public long Sequence { get; set; }

        /// <summary>
        /// A null sequence makes AddRange throw ArgumentNullException.
        /// </summary>
        public void AddContents(IEnumerable<ILogMessageContent> contents)
        {
            _content.AddRange(contents);
        }

        /// <summary>
        /// Adds a data object to the log message body.
        /// </summary>
        /// <remarks>
        /// This method conveniently adds body content to a log message. Any object that 
        /// <em>is not</em> null or a blank string will be converted into 
        /// an appropriate log message content.
        /// Use with care. If the object to be converted is not directly convertible 
        /// you should explicitly add an instance of ILogMessageContent to 
        /// the Body array itself.
        /// </remarks>
        public void AddData(object argument)
        {
            var str = argument as string;
            // A string is skipped when null, empty or whitespace. Any other object is skipped only
            // when null.
            if (!((str != null ? String.IsNullOrWhiteSpace(str) : argument == null)))
            {
                _content.Add(new LogContentConverter().ConvertToLogContent(argument));
            }
        }

        public void AddContext(Object obj)
        {
            // Builds a new array on each call, so adding n objects costs O(n²) copying.
            Context = Context.Concat(new[] { obj }).ToArray();
        }
        #endregion

        /// <summary>
        /// Validates and fills in defaults on this instance and returns it, not a copy.
        /// </summary>
        public ILogMessage Commit()
        {
            // The only configuration currently checked is the valid configuration of MessageHeader.
            CheckMessageHeader();
            // Do the insertion of required CreateTime if none has been provided.
            EnsureEventTime();

            return this;
        }

        /// <summary>
        /// Submits this message to the current logging facility.
        /// </summary>
        public void Submit()
        {
            // Checked here as well as in Commit. A blank header reports E2065-02 through Submit,
            // and E2065-92 only through a direct Commit.
            if (String.IsNullOrWhiteSpace(Header))
            {
                throw new ArgumentException("E2065-02: empty log header specified.");
            }

            LogContext.Current.Submit(Commit());
        }

        /// <summary>
        /// Make sure that a valid EventTime has been specified by 
        /// substituting in the current time if necessary.
        /// </summary>
        private void EnsureEventTime()
        {
            // default(DateTime) counts as unset, so an EventTime explicitly set to
            // DateTime.MinValue is replaced as well.
            if (EventTime == default(DateTime)) EventTime = UniqueTimeSource.GetUniqueTime();
        }

        /// <summary>
        /// Validates that the message has a non-empty Header.
        /// </summary>
        private void CheckMessageHeader()
        {
            if (String.IsNullOrWhiteSpace(this.Header))
            {
                throw new ArgumentException("E2065-92: log message non-empty 'Header' required.");
            }
        }

    }
}
