/*
 * Runs a console against the first registered network adapter. With no arguments it runs
 * interactively on a dedicated thread; otherwise it runs the given arguments as one command. Each
 * instance creates its own worker thread and completion source: the thread signals the source when
 * the console ends, and ExecuteAsync awaits that signal. Interactive mode requires an interactive
 * shell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model {
    using Attributes;
    using Abstract;

    using Common;

    using System.Threading;

    using BRIVOTEC.Network;
    using BRIVOTEC.Infrastructure;
    using BRIVOTEC.Utilities;

    [CommandName("network")]
    internal class NetworkInstruction : InstructionModelAsync {

        /// <summary>
        /// Hides an inherited Arguments member. Parse fills this list with every non-option token,
        /// and an empty list selects interactive mode.
        /// </summary>
        public new List<string> Arguments
        {
            get;
        } = new List<string>();

        private bool RunInteractive => !Arguments.Any();

        public NetworkInstruction()
        {
            Worker = new Thread(new ParameterizedThreadStart(ConsoleWork));
            Completed = new TaskCompletionSource<int>();
        }

        public static NetworkInstruction Parse(IEnumerable<string> tokens) {

            var argument = 0;
            var nwi = new NetworkInstruction();

            foreach (var token in tokens) {

                // argument stays 0, so each token is either the verbose option, an unknown option
                // that throws, or an argument.
                switch (argument) {

                    case 0:

                        if (token.StartsWith("-")) {

                            switch (token) {

                                case "-v":
                                case "--verbose":
                                    nwi.Verbose = true;
                                    break;

                                default:
                                    throw new ArgumentException($"E5171-01: option {token.Quote()} was not supported.");
                            }
                        }
                        else {
                            nwi.Arguments.Add(token);
                        }
                        break;
                }
            }

            return nwi;
        }

        public string ServiceName {
            get;
            set;
        }

        public override async Task ExecuteAsync(IInstructionContext ic) {

            var sync = Task.FromResult(0);
            // The adapter is the first INetworkAdapter among the registered components; when there
            // is none, execution stops before a console is created.
            var network = ComponentRegistry.Instance.GetComponents().OfType<INetworkAdapter>().FirstOrDefault();
            
            if (null == network) {
                throw new ApplicationException($"E5171-02: network adapter not found.");
            }

            var console = new AdapterConsole4850(network);

            if (RunInteractive) {

                if (ic.IsInteractiveShell) {

                    // A Thread can be started only once, so each instance can run the interactive
                    // console at most once.
                    Worker.Start(console);
                    await Completed.Task;
                }
                else {
                    throw new InvalidOperationException($"E5171-03: no interactive shell.");
                }
            }
            else {
                console.RunCommand(this.Arguments.ToArray());
            }
        }


        private Thread Worker {
            get;
        }

        private TaskCompletionSource<int> Completed {
            get;
        }

        private void ConsoleWork(object argument) {

            try {
                var console = (AdapterConsole4850)argument;
                console.RunInteractive();
            }
            catch (Exception ex) {
                Warning(true, "E5170-13: adapter console failed:", ex);
            }

            // This is set after the catch, so the awaiting ExecuteAsync resumes even when the
            // console fails; the failure is passed to Warning.
            Completed.SetResult(0);
        }
    }
}
