/*
 * Turns a list command into a sequence of collection names and prints each collection in turn:
 * network addresses, authentication sessions, adapters, registered components, connections, routes
 * or active message contexts. Parse maps the short command words to one collection, adds any
 * further non-option arguments as more names, and lets -a or --all widen the connection and route
 * output to every adapter in the component registry. ExecuteOverride runs on the parsed result and
 * falls back to the list help when no name was gathered. An unknown name yields a warning line and
 * does not stop the remaining names from printing.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Common;
using Common.Statistics;

using BRIVOTEC.Converters;
using BRIVOTEC.Infrastructure;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Diagnostics;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;

#endregion

namespace BRIVOTEC.Utilities.Commands
{
    /// <summary>
    /// Provides an instruction type that lists network components, diagnostic status or -data.
    /// </summary>
    [AdapterCommand("list", "l", "lu", "lr", "lc", "ln", "lm")]
    class ListInstruction : Abstract.Instruction
    {
        #region
        /// <summary>
        /// Collection names in the order they will be printed; a name given twice is printed twice.
        /// </summary>
        public System.Collections.Generic.List<string> Items { get; } = new System.Collections.Generic.List<string>();

        public System.Collections.Generic.IEnumerable<INetworkAdapter> AllAdapters
        {
            // Each read of the property calls GetComponents again and lazily filters the result to
            // the components that implement INetworkAdapter.
            get => from s in ComponentRegistry.Instance.GetComponents() where s is INetworkAdapter select s as INetworkAdapter;
        }

        /// <summary>
        /// Set by -a or --all; only PrintConnections and PrintRoutes consult it, and without it
        /// they use the instruction's own Adapter.
        /// </summary>
        public bool ForAllAdapters { get; set; }
        #endregion

        #region Instance
        public static ListInstruction Parse(String[] arguments)
        {
            var instruction = new ListInstruction();

            // The first argument is the command word; "list" and "l" match no case and add
            // nothing, so they need explicit names such as "list routes", while "lr" on its own
            // equals "list routes".
            switch (arguments.FirstOrDefault())
            {
                case "lu":
                    instruction.Items.Add("components");
                    break;

                case "lc":
                    instruction.Items.Add("connections");
                    break;

                case "lm":
                    instruction.Items.Add("messages");
                    break;

                case "ln":
                    instruction.Items.Add("adapters");
                    break;

                case "lr":
                    instruction.Items.Add("routes");
                    break;
            }

            if (arguments.Length > 1)
            {
                foreach (var argument in arguments.Skip(1))
                {
                    // Each later argument is either an option or a collection name; e.g. "lc -a"
                    // yields Items = ["connections"] with ForAllAdapters set, and "lr c" yields
                    // ["routes", "c"].
                    if (argument.StartsWith("-"))
                    {
                        if (argument == "-a" || argument == "--all")
                        {
                            instruction.ForAllAdapters = true;
                        }
                        else
                        {
                            // Any other dash-prefixed argument fails the whole parse with an
                            // ArgumentException instead of being taken as a name.
                            throw new ArgumentException($@"E5201-06: option {argument.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.");
                        }
                    }
                    else
                    {
                        instruction.Items.Add(argument);
                    }
                }
            }

            return instruction;
        }
        #endregion

        #region Methods
        protected override Task ExecuteOverride()
        {
            // With no names, e.g. a bare "list", the help topic for list is printed instead.
            if (Items.Any() == false)
            {
                Items.Add("help");
            }

            foreach (var item in Items)
            {
                // Each collection accepts its full name or a one-letter alias, and the string
                // switch compares them case-sensitively.
                switch (item)
                {
                    case "addresses":
                    case "a":
                        PrintAddressManagerAddresses();
                        break;

                    case "sessions":
                    case "s":
                        PrintAuthenticationSessions();
                        break;

                    case "adapters":
                    case "n":
                        PrintAdapters();
                        break;

                    case "components":
                    case "u":
                        PrintComponents();
                        break;

                    case "connections":
                    case "c":
                        PrintConnections();
                        break;

                    case "messages":
                    case "m":
                        PrintMessageContexts();
                        break;

                    case "routes":
                    case "r":
                        PrintRoutes();
                        break;

                    case "help":
                        PrintHelpTopic("list");
                        break;

                    default:
                        // Unknown names only warn, so the remaining entries in Items are still
                        // printed.
                        Print(LogSeverity.warning, "## collection " + item.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
                        break;
                }
            }

            return Task.CompletedTask;
        }

        void PrintAddressManagerAddresses()
        {
            foreach (var item in NetworkAddressManager.AM.Addresses)
            {
                // The private-key flag is set only when the address has a public key whose
                // HasPrivateKey is true; a missing key counts as no private key.
                bool key = item.PublicKey?.HasPrivateKey == true;
                bool cert = item.Certificate != null;

                List<String> list = new List<String>();
                if (key) { list.Add("private-key"); }
                if (cert) { list.Add("certificate"); }

                // One row per address: its string form, its printable form padded to 12, its
                // network name padded to 40, its key identifier padded to 26, then the flags
                // joined by ToSeparatorList.
                Print("D5197-11: "
                    + item.ToString()
                    + "|"
                    + item.ToPrintableString().PadRight(12)
                    + "|"
                    + (item.NetworkName ?? "")?.PadRight(40)
                    + "|"
                    + (item.PublicKey?.KeyIdentifier?.To20String() ?? "").PadRight(26)
                    + "|"
                    + list.ToSeparatorList());
            }
        }

        /// <summary>
        /// Sessions are printed for every registered adapter, whatever ForAllAdapters says.
        /// </summary>
        void PrintAuthenticationSessions()
        {
            foreach (var adapter in this.AllAdapters)
            {
                this.PrintAuthenticationSession(adapter);
            }
        }

        void PrintAuthenticationSession(INetworkAdapter adapter)
        {
            StringBuilder sb = new StringBuilder();
            adapter.GetService<Security.IAuthenticationManager>(out var am);

            sb.Append($@"D5198-12: adapter {adapter.LocalAddress.ToPrintableString()} [{adapter?.ToString()}] authentication sessions:");

            foreach (var session in am.Sessions)
            {
                sb.AppendLine();
                sb.AppendFormat("- {0}", session.SessionIdentifier.To7String());

                // Session flags: "*" for authenticated or "~" otherwise, then ">" when this side
                // is the responder or "<" otherwise; e.g. an authenticated initiator shows "*<".
                sb.AppendFormat(" {0}{1} ", session.IsAuthenticated ? "*" : "~", session.IsResponder ? ">" : "<");

                sb.AppendFormat(" {0} {1,-12}", session.Origin, session.Origin.ToPrintableString());
                sb.AppendFormat(" {0} {1,-12}", session.Destination, session.Destination.ToPrintableString());
                sb.AppendFormat(" {0,-16}", session.Protocol.RemoteCredential?.Subject?.NetworkName);
                sb.AppendFormat(" {0}", session.GetType().Name.SQLIDQuote());
            }

            // All sessions of one adapter go out as a single multi-line Print call, headed by the
            // adapter line.
            Print(sb.ToString());
        }

        void PrintAdapters()
        {
            foreach (var item in AllAdapters)
            {
                // The adapter ID is left-padded to width 4, and "*" marks the adapter this
                // instruction runs against; then comes the local address, raw and in display form.
                this.Print("D5198-01: [" + item.ID.ToString().PadLeft(4) + "] "
                    + (item == this.Adapter ? "*" : " ") + " "
                    + item.LocalAddress?.ToString()
                    + " " + NetworkAddressConverter.ToDisplayString(item.LocalAddress));
            }
        }

        void PrintComponents()
        {
            foreach (var item in ComponentRegistry.Instance.GetComponents())
            {
                var sb = new StringBuilder();
                sb.AppendFormat("D5177-10: component {0,-30}", item.ToString().SQLIDQuote());

                // Components that also dispatch services get one indented line per service node,
                // appended to the same printed block.
                if (item is IServiceDispatcher d)
                {
                    foreach (var service in d.GetServiceNodes())
                    {
                        sb.AppendLine();
                        sb.AppendFormat("  D5177-11: service {0,-30}", service.ToString().SQLIDQuote());
                    }
                }

                this.Print(sb.ToString());
            }
        }

        void PrintConnections()
        {
            // Without -a only the instruction's own Adapter is listed.
            if (ForAllAdapters)
            {
                foreach (var adapter in this.AllAdapters)
                {
                    this.PrintAdapterConnections(adapter);
                }
            }
            else
            {
                this.PrintAdapterConnections(Adapter);
            }
        }

        void PrintAdapterConnections(INetworkAdapter adapter)
        {
            Print("D4851-81: CUBE adapter " + adapter.LocalAddress.ToPrintableString() + " [" + adapter?.ToString() + "] connections:\n" +
                    CubeMifResultFormatter.ConnectionsToDebugString(adapter));
        }

        void PrintRoutes()
        {
            if (ForAllAdapters)
            {
                // Uses the same filter as AllAdapters, written out inline.
                foreach (var item in from s in ComponentRegistry.Instance.GetComponents() where s is Network.INetworkAdapter select s as Network.INetworkAdapter)
                {
                    this.PrintAdapterRoutes(item);
                }
            }
            else
            {
                this.PrintAdapterRoutes(Adapter);
            }
        }

        void PrintAdapterRoutes(INetworkAdapter adapter)
        {
            Print("D5198-02: CUBE.NET adapter " + adapter.LocalAddress.ToPrintableString() + " [" + adapter?.ToString() + "] routing table:\n" +
                    CubeMifResultFormatter.RoutesToDebugString(adapter) + "\n");
        }

        void PrintMessageContexts()
        {
            // c counts context entries across all adapters, so the "no active messages" line
            // appears only when none was printed.
            int c = 0;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append($@"D5205-08: message context listing:");

            // Only adapters that also implement INetworkAdapterDiagnostics are inspected; others
            // are skipped without output.
            foreach (INetworkAdapterDiagnostics item in from s in this.AllAdapters where s is INetworkAdapterDiagnostics select (INetworkAdapterDiagnostics)s)
            {
                var list = item.ActiveContexts;

                // Adapters with no active contexts add no header line.
                if (list.Any() == true)
                {
                    sb.Append($@"
D5205-09: adapter [{item?.ToString()}] message context listing:");

                    foreach (var entry in list)
                    {
                        sb.AppendFormat($@"
D5205-10: · context [{entry.Message.GetType().Name,-24}] [{entry.State,-16}]");

                        // Relay messages also show their body after the context state.
                        if (entry.Message is RelayMessage rm)
                        {
                            sb.AppendFormat(" {0}", rm.Body);
                        }

                        sb.Append($@" [{entry}]");

                        c++;
                    }
                }
            }

            if (c == 0)
            {
                sb.Append($@"
D5205-11: no active messages found.");
            }

            this.Print(sb.ToString());
        }
        #endregion
    }
}
