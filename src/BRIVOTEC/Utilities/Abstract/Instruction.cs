using System;
using System.IO;
using System.Threading.Tasks;
using BRIVOTEC.Network;
using Common;

namespace BRIVOTEC.Utilities.Abstract
{
    /// <summary>
    /// This represents a instruction to run.  Ideally this came from a command-line.
    /// Each command is implemented in the solution, but must be registered before it can be used.
    /// This system allows new commands to be added by the Adapter Host.
    /// </summary>
    public abstract class Instruction
    {
        protected abstract Task ExecuteOverride();

        protected INetworkAdapter Adapter
        {
            get
            {
                return Context.Adapter;
            }
        }

        protected IAdapterConsoleContext Context
        { get; private set; }

        /// <summary>
        /// Context is valid only while ExecuteOverride runs, and it is reset to null afterwards
        /// even on failure. Members that use Context or Adapter must not be called outside Execute.
        /// </summary>
        public async Task Execute(IAdapterConsoleContext context)
        {
            try
            {
                Context = context;
                await ExecuteOverride();
            }
            catch
            {
                throw;
            }
            finally
            {
                Context = null;
            }
        }

        #region Basic Diagnostic Tools

        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// The header pads the instruction's type name to 30 characters so that trace lines align.
        /// </summary>
        protected void Trace(bool condition, LogSeverity severity, string message, params object?[] data)
        {
            if (condition)
            {
                Log.Create(severity)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        #endregion

        #region Input/Output Tools

        protected void Print(string message)
        {
            Print(LogSeverity.debug, message);
        }

        protected void Print(LogSeverity severity, string message)
        {
            Log.Create(severity)
                .WithHeader(message)
                .Submit();
        }

        protected void PrintHelpTopic(string topic)
        {
            // A null topic falls back to "default". For example, topic "trace" reads the resource
            // "BRIVOTEC/help.trace.txt" (the shell's help.<topic>.txt share the assembly).
            topic = topic ?? "default";
            var file = "BRIVOTEC/help." + topic + ".txt";
            using (var stream = GetType().Assembly.GetResourceStream(file))
            using (var reader = new StreamReader(stream))
            {
                Print(reader.ReadToEnd());
            }
        }

        #endregion

    }
}
