/*
 * Runs a single-key interactive console over one or more network adapters. Each keystroke triggers
 * one action against the current adapter: choosing an adapter, binding an endpoint, dumping
 * routes, connections, services, consensus nodes or buffer-pool usage, applying configuration, or
 * building a user component by reflection. Adapters and nodes are supplied through the fluent With
 * methods before Run is called. Components created from the console are kept in a set until they
 * are disposed. Shared input helpers report cancel or bad input through a return value instead of
 * throwing.
 */
using System;
using System.Net;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Reflection;
using System.Collections.Generic;

using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Consensus;
using BRIVOTEC.Security;
using BRIVOTEC.Configuration;

using Common;
using Common.Buffering;
using BRIVOTEC.Converters;

namespace BRIVOTEC.Utilities
{
    public class AdapterConsole4047
    {
        /// <summary>
        /// Holds each component built with the 'u' key; being a set, one instance is tracked once.
        /// All entries are dropped on clear, but only IDisposable ones are disposed.
        /// </summary>
        private readonly HashSet<object> _components;

        public List<INetworkAdapter> Adapters { get; }
        /// <summary>
        /// Null until the first adapter is added; binding and component construction use it as it
        /// stands.
        /// </summary>
        public INetworkAdapter Current { get; private set; }

        /// <summary>
        /// A fresh list is built on each access; the entries are short type names later passed to
        /// PartialTypeResolver, and their order gives the menu numbers, so the four types are
        /// picked with keys 1 to 4.
        /// </summary>
        public List<string> ComponentTypeNames { get { return new List<string>(new string[] { typeof(SocketProxyForwarder).Name, typeof(MIFNetworkService).Name, typeof(CubeMifHostService).Name, typeof(MIFClient).Name }); } }

        public List<INetworkNode> Nodes { get; }

        public string DefaultComponentTypeName = typeof(SocketProxyForwarder).Name;
        public string DefaultDestination { get { return "127.0.0.19:1919"; } }

        public AdapterConsole4047()
        {
            Adapters = new List<INetworkAdapter>();
            Nodes = new List<INetworkNode>();
            _components = new HashSet<object>();
        }
        protected static void Trace(string message)
        {
            Log.CreateInformation()
                .WithHeader("AC4047: {0}", message)
                .Submit();
        }
        /// <summary>
        /// Reports bytes used and bytes active in the shared pool; with withtags set it also lists
        /// every pool tag on its own dash-prefixed line.
        /// </summary>
        public static void TraceBufferPool(bool withtags = false)
        {
            Trace("M4061-15: buffer-pool: " + BufferPool.Instance.BytesUsed + " bytes used, " + BufferPool.Instance.BytesActive + " bytes active.");
            if (withtags)
            {
                Trace("buffer-pool tags:\n" + BufferPool.Instance.Tags.Select(t => "- " + t).ToSeparatorList("\n"));
            }
        }
        /// <summary>
        /// Only the first adapter ever added becomes Current; later additions leave the selection
        /// alone.
        /// </summary>
        public AdapterConsole4047 WithAdapter(INetworkAdapter adapter)
        {
            Adapters.Add(adapter);
            Current = Current ?? Adapters.First();
            return this;
        }
        public AdapterConsole4047 WithConsensusNodes(params INetworkNode[] nodes)
        {
            Nodes.AddRange(nodes);
            return this;
        }
        /// <summary>
        /// The finally block disposes the created components even when the loop ends through an
        /// exception rather than through 'q' or 'x'.
        /// </summary>
        public void Run()
        {
            try
            {
                RunGuarded();
            }
            finally
            {
                DisposeComponents();
            }
        }
        private void RunGuarded()
        {
            bool active = true;
            Trace("console starting ...");

            while (active)
            {
                Console.Write("AC4047> ");

                // ReadKey echoes the typed character, so the WriteLine moves output to a fresh
                // line before any action prints.
                char key = Console.ReadKey().KeyChar;
                Console.WriteLine();

                int index;
                // Keys without a case leave the switch and simply show the prompt again.
                switch (key)
                {
                    case 'q':
                    case 'x':
                        active = false;
                        break;

                    case 'a':
                        // Each adapter is shown as its raw local address followed by the formatted
                        // form. A cancelled choice returns -1 and leaves Current unchanged.
                        if (0 <= (index = InputChooseFromListIndex(Adapters.Select(s => s.LocalAddress?.ToString() + " " + NetworkAddressConverter.ToDisplayString(s.LocalAddress)).ToList())))
                        {
                            Current = Adapters[index];
                        }
                        break;

                    case 'l':
                        {
                            if (InputEndpoint(out var ep))
                            {
                                Current.Bind(ep, Network.Logical.Data.BindAction.Connect);
                            }
                        }
                        break;

                    case 'r':
                        // The 'r', 's' and 'c' keys do nothing while no adapter is current.
                        if (Current != null)
                        {
                            Trace(CubeMifResultFormatter.RoutesToDebugString(Current));
                        }
                        break;

                    case 's':
                        if (Current != null)
                        {
                            PrintServiceCatalog(Current);
                        }
                        break;

                    case 'b':
                        TraceBufferPool();
                        break;

                    case 'c':
                        if (Current != null)
                        {
                            Trace(CubeMifResultFormatter.ConnectionsToDebugString(Current));
                        }
                        break;

                    case 'n':
                        Trace("consensus-nodes:\n");
                        foreach (var node in Nodes.OfType<IConsensusNode>())
                        {
                            Trace(ConsensusNodeToString(node));
                        }
                        break;

                    case 'p':
                        {
                            if (InputEndpoint(out var ep))
                            {
                                // Same endpoint input as 'l', but bound with the Publish action
                                // instead of Connect.
                                Current.Bind(ep, Network.Logical.Data.BindAction.Publish);
                            }
                        }
                        break;

                    case 'u':
                        {
                            // Only a non-null result is tracked, so a failed construction leaves
                            // the set unchanged.
                            if (InputComponent(out var component))
                            {
                                Trace("component [" + component + "] created.");
                                _components.Add(component);
                            }
                        }
                        break;

                    case 'y':
                        // Configuration4052.Apply logs its own failures, so the loop continues
                        // after a bad file.
                        Configuration4052.Apply(Current);
                        break;

                    case 'z':
                        // Disposes and forgets the components built so far while the console keeps
                        // running.
                        DisposeComponents();
                        break;

                    case '?':
                        Trace("a: select adapter");
                        Trace("b: buffer-pool status");
                        Trace("c: connections status");
                        Trace("l: connect to remote");
                        Trace("p: publish endpoint");
                        Trace("r: routing-table");
                        Trace("s: service-resolver catalog");
                        Trace("u: start user component");
                        Trace("x: terminate");
                        break;
                }
            }
        }
        /// <summary>
        /// After the set is cleared, a later call, such as the one in Run after 'z', finds nothing
        /// left to dispose.
        /// </summary>
        private void DisposeComponents()
        {
            foreach (var obj in _components.OfType<IDisposable>())
            {
                obj.Dispose();
            }
            _components.Clear();
        }
        /// <summary>
        /// Reads one line, trims it, substitutes the default when it is empty and parses the text
        /// as address and port. Any exception, including a null line reaching Trim at end of input,
        /// is logged as a warning and reported by returning false.
        /// </summary>
        private bool InputEndpoint(out IPEndPoint result)
        {
            result = null;
            try
            {
                Console.Write("destination endpoint [" + DefaultDestination + "]? ");
                var input_address = Console.ReadLine();
                input_address = input_address.Trim();
                input_address = input_address.Length == 0 ? DefaultDestination : input_address;
                result = ConfigurationLoader.ParseIPEndPoint(input_address);
            }
            catch (Exception x)
            {
                Log.CreateWarning()
                    .WithHeader("W4049-08: endpoint not accepted:\n" + x.ToSummaryString())
                    .Submit();
            }

            return result != null;
        }
        /// <summary>
        /// Parameters are filled by type: INetworkAdapter gets Current, string is prompted for,
        /// other parameters need a declared default, and anything else aborts. Cancelling the type
        /// choice is turned into an exception, so every failure path ends in the single catch below
        /// and returns false.
        /// </summary>
        private bool InputComponent(out object result)
        {
            List<object> parameters = new List<object>();
            result = null;
            try
            {
                string typename;
                if ((typename = InputChooseFromList(ComponentTypeNames)) == null)
                {
                    throw new ApplicationException("E4122-08: input operation aborted.");
                }
                Type type = PartialTypeResolver.Resolve(typename);
                ConstructorInfo constructor = type.GetConstructors().First();

                foreach (var pi in constructor.GetParameters())
                {
                    if (pi.ParameterType == typeof(INetworkAdapter))
                    {
                        parameters.Add(Current);
                    }
                    else if (pi.ParameterType == typeof(string))
                    {
                        Console.Write("parameter " + pi.Name.Quote() + " [" + pi.DefaultValue + "]? ");
                        string input_address = Console.ReadLine();
                        input_address = input_address.Trim();
                        // A string parameter without a default has DBNull as DefaultValue, so the
                        // prompt shows empty brackets and blank input passes null.
                        input_address = input_address.Length == 0 ? pi.DefaultValue as string : input_address;
                        parameters.Add(input_address);
                    }
                    else if (pi.HasDefaultValue)
                    {
                        parameters.Add(pi.DefaultValue);
                    }
                    else
                    {
                        throw new NotSupportedException("E4050-02: paramter type [" + pi.ParameterType + "] was not supported.");
                    }
                }

                Trace("component [" + type + "] creating ...");
                result = constructor.Invoke(parameters.ToArray());

                if (!(result is INetworkNode))
                {
                    Log.Warning("W4050-12: component [" + result + "] does not implement [INetworkNode].");
                }

                // Start is found by name among public instance methods and called with no
                // arguments. If it throws, result is already set, so the component is still
                // returned and tracked.
                if (type.GetMethod("Start", BindingFlags.Instance | BindingFlags.Public) is MethodInfo mi)
                {
                    Trace("component [" + type + "] start ...");
                    mi.Invoke(result, new object[0]);
                }
            }
            catch (Exception x)
            {
                Console.WriteLine("#####");
                Log.CreateWarning()
                    .WithHeader("W4050-01: component creation failed:\n" + x.ToSummaryString())
                    .Submit();
            }

            return result != null;
        }
        public string InputChooseFromList(List<string> strings)
        {
            int index;
            if (0 > (index = InputChooseFromListIndex(strings)))
            {
                return null;
            }
            return strings[index];
        }
        /// <summary>
        /// Prints the entries numbered from 1 and reads single keys until one decides. Escape or
        /// 'x' cancels; a digit 1 to 9 counts only if it is within the list, and other keys are
        /// ignored, so only the first nine entries can be chosen. With three entries, '2' returns
        /// 1, '5' is ignored and Escape returns -1.
        /// </summary>
        public int InputChooseFromListIndex(List<string> strings)
        {
            for (int ic = 0, nc = strings.Count ; ic < nc; ic++)
            {
                Console.WriteLine(String.Format("{0}) {1}", ic + 1, strings[ic]));
            }

            int choice = 0;
            Console.Write("?? choice (press 'x' to cancel) > ");

            for (; ; )
            {
                var key_char = Console.ReadKey().KeyChar;
                if (key_char == 27 || key_char == 'x') break;
                if ('0' < key_char && key_char <= '9')
                {
                    int digit = key_char - '0';
                    if (0 < digit && digit <= strings.Count)
                    {
                        choice = digit;
                        break;
                    }
                }
            }
            Console.WriteLine();

            return choice != 0 ? choice - 1 : -1;
        }
        /// <summary>
        /// Takes an adapter, whose IServiceCatalog service is looked up, or a catalog directly;
        /// anything else prints nothing.
        /// </summary>
        public static void PrintServiceCatalog(object catalog)
        {
            if (catalog is INetworkAdapter adapter)
            {
                catalog = adapter.GetService(typeof(Network.Abstract.IServiceCatalog));
            }
            if (catalog is Network.Abstract.IServiceCatalog cat)
            {
                Trace(CubeMifResultFormatter.ServiceCatalogToDebugString(cat));
            }
        }
        public static string ConsensusNodeToString(IConsensusNode node)
        {
            var sb = new StringBuilder();
            sb.AppendLine("TODO: consensus node " + node.Address + " (incomplete):");
            return sb.ToString();
        }
        /// <summary>
        /// One indented line per managed address: the address, an asterisk when its key holds a
        /// private key, the short key identifier (empty without a key) and the network name.
        /// </summary>
        public static string AddressManagerToString()
        {
            var sb = new StringBuilder();
            foreach (var address in NetworkAddressManager.AM.Addresses)
            {
                var kp = address.PublicKey;
                sb.AppendFormat("  {0} {1} {2} {3}", address, kp != null && kp.HasPrivateKey ? "*" : " ", kp != null ? kp.KeyIdentifier.To7String() : null, address.NetworkName);
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}
