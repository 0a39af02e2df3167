/*
 * Runs a text command console that also acts as a network node on one adapter. Each input line is
 * tokenized, and its first token is looked up in a shared map from command tokens to instruction
 * types. The matching instruction is parsed or constructed and then executed with the console as
 * its context. Remote calls from instructions are queued as outbound events; the handler stamps
 * and records each request by timestamp and dispatches it through the adapter. A response reaching
 * Transact with a matching request timestamp then completes the waiting call.
 */
using System;
using System.Linq;
using Common;
using BRIVOTEC.Network;
using BRIVOTEC.Utilities.Abstract;
using System.Collections.Generic;
using System.Threading.Tasks;
using BRIVOTEC.Security;
using BRIVOTEC.Configuration;
using Common.Stateful;
using System.Reflection;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical;

namespace BRIVOTEC.Utilities
{
    public class AdapterConsole4850 : StatefulObject, IAdapterConsole, IDisposable, IAdapterConsoleContext, INetworkNode
    {
        /// <summary>
        /// Named test actions; adding a name that already exists replaces its action.
        /// </summary>
        Dictionary<string, Action<AdapterConsole4850>> _tests = new Dictionary<string, Action<AdapterConsole4850>>();

        private readonly Lazy<INetworkNode> _node;
        private readonly Lazy<NetworkAddress> _address;
        public INetworkAdapter Adapter { get; }
        public NetworkAddress Address { get { return _address.Value; } }

        /// <summary>
        /// Pending requests keyed by their timestamp; a response finds its request through
        /// RequestTimestamp.
        /// </summary>
        private readonly Dictionary<DateTime, OutboundTransactionEvent> _outbound;

        protected IReadOnlyDictionary<string, Type> CommandMap { get { return _commandmap.Value; } }

        public object ServiceContext { get; private set; }

        public AdapterConsole4850(INetworkAdapter adapter)
        {
            Adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));

            _outbound = new Dictionary<DateTime, OutboundTransactionEvent>();
            // Both are deferred, so binding to the adapter and allocating an address happen only
            // when first needed.
            _node = new Lazy<INetworkNode>(ValidateNode);
            _address = new Lazy<NetworkAddress>(ValidateAddress);

            // Queued OutboundTransactionEvents are handled by ProcessOutboundTransaction.
            AddHandler<OutboundTransactionEvent>(ProcessOutboundTransaction);
        }

        private bool ShowIO { get { return true; } }
        /// <summary>
        /// ShowIO is constant true, so every traced message is logged with direction, sender,
        /// recipient, timestamp ticks and a debug dump.
        /// </summary>
        protected void TraceIO(string prefix, Message message)
        {
            if (ShowIO)
            {
                Log.Create(LogSeverity.information)
                    .WithHeader("[{0,-30}] {1,-5} <{2}|{3}|{4}> [{5,-30}]:", this, prefix, message.Sender, message.Recipient, message.Timestamp.Ticks, message)
                    .WithData(new object[] { ObjectDebugFormatter.ToDebugString(message) })
                    .Submit();
            }
        }
        public AdapterConsole4850 WithServiceContext(object servicecontext)
        {
            ServiceContext = servicecontext;
            return this;
        }
        public AdapterConsole4850 WithTest(string name, Action<AdapterConsole4850> action)
        {
            lock (_tests)
            {
                _tests[name] = action;
            }
            return this;
        }
        /// <summary>
        /// Add throws when two types claim one token, and because the map is built through a Lazy,
        /// that exception is then rethrown on each CommandMap access. Tokens are stored as written
        /// while commands are lowercased before lookup, so only lowercase tokens can match.
        /// </summary>
        private static IReadOnlyDictionary<string, Type> ValidateCommandMap()
        {
            Dictionary<string, Type> map = new Dictionary<string, Type>();

            foreach (var type in (new BRIVOTEC_AdapterConsoleCommandTypeSet()).GetTypes())
            {
                foreach (var cca in type.GetCustomAttributes<AdapterCommandAttribute>())
                {
                    foreach (var token in cca.Tokens)
                    {
                        map.Add(token, type);
                    }
                }
            }

            return map;
        }
        private NetworkAddress ValidateAddress()
        {
            var result = NetworkAddressManager.AllocateAddress("B");
            Trace(true, "M4851-05: using address " + result + ".");
            return result;
        }
        /// <summary>
        /// Registers this console with the adapter under the Bind action; the Lazy makes this
        /// happen once per instance.
        /// </summary>
        private INetworkNode ValidateNode()
        {
            Adapter.Bind(this, BindAction.Bind);
            return this;
        }
        #region IAdapterConsoleContext

        INetworkNode IAdapterConsoleContext.Node
        {
            get
            {
                return _node.Value;
            }
        }
        void IAdapterConsoleContext.WriteOutputText(string text)
        {
            Trace(true, LogSeverity.information, text);
        }
        /// <summary>
        /// Touching the lazy node binds the console before the request leaves. The request then
        /// races a three-second delay; the delay does not cancel it, and when the delay wins a
        /// TimeoutException reaches the instruction.
        /// </summary>
        async Task<Message> IAdapterConsoleContext.RemoteCall(Message request)
        {
            var node = _node.Value;
            var timeout = Task.Delay(TimeSpan.FromSeconds(3));
            var call = QueueEvent(new OutboundTransactionEvent(request)).Task;

            if (await Task.WhenAny(timeout, call) == call)
            {
                TraceIO("ac-->", call.Result);
                return call.Result;
            }
            else
            {
                throw new System.TimeoutException("E4851-11: remote call timeout.");
            }
        }

        /// <summary>
        /// The disable flag is inverted for SetTrace; confirmation is logged only when SetTrace
        /// returns true, and an unresolved name only logs a warning.
        /// </summary>
        void IAdapterConsoleContext.SetTraceFlag(string argument, bool disable)
        {
            var type = PartialTypeResolver.Resolve(argument);
            if (type != null)
            {
                if (ClassTrace.SetTrace(type, !disable))
                {
                    Trace(true, "M5181-01: trace flag " + type.Name.SQLIDQuote() + " " + (disable ? "disabled" : "enabled") + ".");
                }
            }
            else
            {
                Log.Warning("E5179-07: trace flag {0} was not found.", argument.Quote());
            }
        }
        #endregion IAdapterConsoleContext

        /// <summary>
        /// As an iterator, the body runs only when the caller enumerates the result. A response
        /// matching a pending request completes it; any other message, including a second response
        /// to a finished request, is logged as not accepted. Nothing is yielded.
        /// </summary>
        IEnumerable<Message> INetworkNode.Transact(Message message)
        {
            if (message.IsResponse)
            {
                var st = LookupOutbound(message);
                if (st != null)
                {
                    st.Result = message;
                    st.Complete(null);
                    yield break;
                }
            }
            Warning(true, "W4851-13: message [" + message + "] was not accepted.");
        }
        private Exception ExtractMessageError(Message message)
        {
            return new ApplicationException("E4851-14: message [" + message + "] not accepted.");
        }

        /// <summary>
        /// Loops until RunCommand returns false, which happens only for x or exit when no command
        /// type claims them.
        /// </summary>
        public void RunInteractive()
        {
            bool running = true;

            CommandTokenizer tokenizer = new CommandTokenizer();
            while (running)
            {
                Console.Write("CUNE4850> ");

                var input_command_line = Console.ReadLine();
                string[] input_arguments = tokenizer.Split(input_command_line);
                // Blank lines are skipped.
                if (input_arguments.Length == 0)
                {
                    continue;
                }

                running = RunCommand(input_arguments);
            }
        }
        public bool RunCommandLine(string commandline)
        {
            return RunCommand((new CommandTokenizer()).Split(commandline));
        }
        public bool RunCommand(string[] arguments)
        {
            // An empty command line does nothing and keeps the console running, as in RunInteractive.
            if (arguments.Length == 0)
                return true;

            // Lookup comes before the exit check, so a command type registered for x or exit takes
            // precedence over leaving.
            var command = arguments.First().ToLower();
            Type instruction_type;

            if (!CommandMap.TryGetValue(command, out instruction_type))
            {
                if (command == "x" || command == "exit")
                {
                    return false;
                }
                Warning(true, "E4850-07: command " + command.Quote() + " was not supported.");
                return true;
            }

            Instruction instruction;
            try
            {
                // A public static Parse receives all tokens, the command itself included;
                // otherwise the type needs a parameterless constructor. Exceptions thrown inside
                // Parse arrive wrapped in TargetInvocationException.
                if (instruction_type.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static) is MethodInfo parser)
                {
                    instruction = (Instruction)parser.Invoke(null, new object[] { arguments });
                }
                else
                {
                    instruction = (Instruction)Activator.CreateInstance(instruction_type);
                }
            }
            catch (Exception x)
            {
                x = x.PruneToSignificant();
                Warning(true, "E4850-08: command parsing error: " + x.Message, x);
                return true;
            }

            try
            {
                // Blocks until the instruction finishes; failures are logged and the console keeps
                // running.
                instruction.Execute(this).Wait();
            }
            catch (Exception x)
            {
                Warning(true, "E4850-09: CUBE.NET console command execution error:\n" + x.ToSummaryString(), x);
            }

            return true;
        }
        private Message RegisterOutbound(OutboundTransactionEvent e)
        {
            Message message = e.Parameters;
            // A zero timestamp is replaced by a unique time so the request can be keyed. The
            // sender defaults to this console's lazily allocated address and the recipient to the
            // adapter's local address. Add throws if that timestamp is already pending.
            message.Timestamp = default == message.Timestamp ? UniqueTimeSource.GetUniqueTime() : message.Timestamp;
            message.Sender = message.Sender ?? Address;
            message.Recipient = message.Recipient ?? Adapter.LocalAddress;
            lock (_outbound)
            {
                _outbound.Add(message.Timestamp, e);
            }
            return message;
        }
        private void FailOutbound(OutboundTransactionEvent e, Exception error)
        {
            lock (_outbound)
            {
                _outbound.Remove(e.Parameters.Timestamp);
            }
            e.Complete(error);
        }
        /// <summary>
        /// Removing on a hit lets each pending request accept one response; a null result means the
        /// message matched nothing.
        /// </summary>
        private OutboundTransactionEvent LookupOutbound(Message message)
        {
            OutboundTransactionEvent st;
            lock (_outbound)
            {
                if (_outbound.TryGetValue(message.RequestTimestamp, out st))
                {
                    _outbound.Remove(message.RequestTimestamp);
                }
            }
            return st;
        }
        private class OutboundTransactionEvent : WaitableEventTaskBase<Message, Message>
        {
            public OutboundTransactionEvent(Message parameters) : base(parameters) { }
        }

        private static Lazy<IReadOnlyDictionary<string, Type>> _commandmap = new Lazy<IReadOnlyDictionary<string, Type>>(ValidateCommandMap);
        public IEnumerable<string> TestNames { get { return _tests.Keys; } }
        /// <summary>
        /// An unknown name throws at once rather than through the returned task; a found action
        /// runs via Task.Factory.StartNew with this console as its argument.
        /// </summary>
        public Task RunTest(string name)
        {
            Action<AdapterConsole4850> action;
            lock (_tests)
            {
                _tests.TryGetValue(name, out action);
            }
            if (action == null)
            {
                throw new ArgumentException("E5209-17: test " + name.Quote() + " was not found.");
            }

            return Task.Factory.StartNew(() => action(this));
        }
        /// <summary>
        /// A failure while registering or dispatching is passed to FailOutbound, which hands the
        /// exception to the event's Complete.
        /// </summary>
        private void ProcessOutboundTransaction(OutboundTransactionEvent e)
        {
            try
            {
                var message = RegisterOutbound(e);

                TraceIO("<--ac", message);

                Adapter.Dispatch(message, null);
            }
            catch (Exception x)
            {
                FailOutbound(e, x);
            }
        }
    }
}
