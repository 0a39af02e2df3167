/*
 * Turns one or more XML configuration documents into delegates that are run against a network
 * adapter. Files are added with WithFile. The first Apply parses all of them, through the lazy
 * action list, into actions that bind, publish or connect endpoints, or that build and start node
 * objects by reflection. After that, no file may be added. Machine and Connect elements can be
 * filtered by a wildcard condition, matched against the instance tag or, without one, the machine
 * name. The static Apply loads one file in a single step and logs any failure as a warning.
 */
using Common;
using Common.Xml;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Xml;

namespace BRIVOTEC.Utilities
{
    public class ConfigurationLoader
    {
        protected delegate void ApplyAction(INetworkAdapter adapter);

        /// <summary>
        /// Built on first access, which is the first Apply. All documents are parsed then, so
        /// configuration errors come out of Apply, not WithFile.
        /// </summary>
        private readonly Lazy<ApplyAction[]> _actions;

        private string _instancetag;

        #region Properties

        protected IEnumerable<ApplyAction> Actions => _actions.Value;

        public static string DefaultConfigurationFileName => "brivotec.xml";

        protected List<XmlDocument> Documents { get; }

        public string InstanceTag => _instancetag;

        /// <summary>
        /// A set instance tag replaces the real machine name in every condition check.
        /// </summary>
        public string MachineName => InstanceTag ?? Environment.MachineName;

        #endregion Properties

        #region Constructors

        public ConfigurationLoader()
        {
            _actions = new Lazy<ApplyAction[]>(ValidateActions);
            Documents = new List<XmlDocument>();
        }

        public override string ToString() => GetType().Name;
        #endregion Constructors

        protected void Trace(string message) => Common.Log.Create(Common.LogSeverity.network).WithHeader("[{0,-30}] {1}", this, message).Submit();

        #region Methods

        public ConfigurationLoader WithFile(string filename)
        {
            // Documents added after the actions exist would never be parsed, so adding one is
            // refused.
            if (_actions.IsValueCreated)
                throw new InvalidOperationException($"E4056-25: action were already evaluated.");
            var d = new XmlDocument();
            d.Load(filename);
            Documents.Add(d);
            return this;
        }

        public ConfigurationLoader WithInstanceTag(string instancetag)
        {
            _instancetag = instancetag;
            return this;
        }

        private ApplyAction[] ValidateActions()
        {
            var l = new List<ApplyAction>();
            foreach (var d in Documents)
                l.AddRange(Parse(d.DocumentElement));
            return l.ToArray();
        }

        /// <summary>
        /// Maps one element to its actions. Configuration takes all child elements. Machine takes
        /// them only when its required condition matches. Connect is kept when it has no condition
        /// or a matching one. Node and Bind produce their own actions. Any other element name
        /// throws.
        /// </summary>
        private IEnumerable<ApplyAction> Parse(XmlElement e)
        {
            IEnumerable<ApplyAction> enumerable = new List<ApplyAction>();
            switch (e.LocalName)
            {
                case "Configuration":
                    {
                        // SelectMany is deferred, so the children are parsed when ValidateActions
                        // copies the result into its list.
                        enumerable = e.ChildNodes.OfType<XmlElement>().SelectMany(Parse);
                        break;
                    }
                case "Machine":
                    {
                        if (CheckMachineCondition(e.GetAttribute("condition")))
                        {
                            enumerable = e.ChildNodes.OfType<XmlElement>().SelectMany(Parse);
                        }
                        break;
                    }
                case "Node":
                    {
                        enumerable = ParseNode(e);
                        break;
                    }
                case "Bind":
                    {
                        enumerable = ParseBind(e);
                        break;
                    }
                case "Connect":
                    {
                        if (!e.HasAttribute("condition") || CheckMachineCondition(e.GetAttribute("condition")))
                        {
                            enumerable = ParseConnect(e);
                        }
                        break;
                    }
                default:
                    throw new ArgumentException($"E4056-26: configuration element {e.LocalName.Quote()} was not accepted.");
            }
            return enumerable;
        }

        private IEnumerable<ApplyAction> ParseBind(XmlElement e)
        {
            var ispublic = e.ReadAttributeBoolean("publish", true, false);
            var ep = ParseIPEndPoint(e.GetAttribute("endpoint"));
            var publicep = (e.HasAttribute("public")) ? ParseIPEndPoint(e.GetAttribute("public")) : null;

            yield return (adapter) => adapter.Bind(ep, BindAction.Bind);

            if (publicep != null)
                yield return (adapter) => adapter.Bind(publicep, BindAction.Publish);
            else
            if (ispublic)
                yield return (adapter) => adapter.Bind(ep, BindAction.Publish);
        }

        private IEnumerable<ApplyAction> ParseConnect(XmlElement e)
        {
            var ep = ParseIPEndPoint(e.GetAttribute("endpoint"));
            yield return (adapter) => adapter.Bind(ep, BindAction.Connect);
        }

        /// <summary>
        /// The constructor and its arguments are resolved while parsing, so an unknown type or bad
        /// attribute fails early. The node itself is only built when the action runs.
        /// </summary>
        private IEnumerable<ApplyAction> ParseNode(XmlElement e)
        {
            var ctor = ResolveTypeConstructor(e.GetAttribute("type"));
            var plist = ParseCtorParams(ctor, e).ToArray();
            yield return (adapter) => CreateNode(adapter, ctor, plist);
        }

        /// <summary>
        /// Fills each constructor parameter from the attribute with the same name. Strings pass
        /// through, IPEndPoint values are parsed, and other types throw. A parameter with no
        /// attribute is accepted only when it is INetworkAdapter; the Type object itself is then
        /// yielded as a marker that CreateNode replaces with the adapter.
        /// </summary>
        private IEnumerable<object> ParseCtorParams(ConstructorInfo ctor, XmlElement e)
        {
            foreach (var p in ctor.GetParameters().ToArray())
            {
                var svalue = e.GetAttribute(p.Name);
                if (!string.IsNullOrWhiteSpace(svalue))
                    if (typeof(string).IsAssignableFrom(p.ParameterType))
                        yield return svalue;
                    else
                    if (typeof(IPEndPoint).IsAssignableFrom(p.ParameterType))
                        yield return ParseIPEndPoint(svalue);
                    else
                        throw new NotSupportedException($"E4052-13: parameter {p.Name.Quote()} type [{p.ParameterType}] was not supported.");
                else
                if (p.ParameterType == typeof(INetworkAdapter))
                    yield return typeof(INetworkAdapter);
                else
                    throw new NotSupportedException($"E4052-17: parameter {p.Name.Quote()} type [{p.ParameterType}] has no default value.");
            }
        }

        /// <summary>
        /// Trims the condition, strips one leading "!" to invert the result, and matches the rest
        /// as a wildcard pattern against MachineName. So "!X" is true exactly when "X" is false. A
        /// blank condition throws, which makes the attribute mandatory on Machine.
        /// </summary>
        private bool CheckMachineCondition(string condition)
        {
            if (!string.IsNullOrWhiteSpace(condition))
            {
                var result = false;
                var negate = false;
                condition = condition.Trim();
                if (condition.StartsWith("!"))
                {
                    condition = condition.Substring(1);
                    negate = true;
                }
                result = Common.WildcardFactory.BuildWildcards(condition)
                    .IsMatch(MachineName);

                if (negate)
                    result = !result;

                return result;
            }
            else
                throw new ArgumentException("E4056-30: condition required.");
        }

        /// <summary>
        /// Replaces the adapter marker with the given adapter and invokes the constructor with the
        /// argument list. It then calls a public instance method named Start, with no arguments,
        /// when the node type has one.
        /// </summary>
        private void CreateNode(INetworkAdapter adapter, ConstructorInfo ctor, object[] plist)
        {
            Trace($"M4056-29: create node [{ctor.DeclaringType.Name}] ...");

            for (var i = 0; i < plist.Length; i++)
                if (plist[i] is Type t && t == typeof(INetworkAdapter))
                    plist[i] = adapter;

            var o = ctor.Invoke(plist.ToArray());

            var m = ctor.DeclaringType.GetMethod("Start", BindingFlags.Public | BindingFlags.Instance);
            m?.Invoke(o, new object[0]);
        }

        #endregion Methods

        #region Endpoints
        /// <summary>
        /// Actions run in document order, and an exception from one stops those after it.
        /// </summary>
        public void Apply(INetworkAdapter adapter)
        {
            foreach (var a in Actions)
                a(adapter);
        }



        /// <summary>
        /// Without a file name, brivotec.xml is used. Any exception from loading, parsing or
        /// applying is logged as a warning and not rethrown.
        /// </summary>
        public static void Apply(INetworkAdapter adapter, string filename = null, string instancetag = null)
        {
            filename = filename ?? DefaultConfigurationFileName;
            try
            {
                Common.Log.CreateDebug()
                    .WithHeader($"M4058-06: configuration loading from {filename.Quote()} ...")
                    .Submit();

                new ConfigurationLoader()
                    .WithFile(filename)
                    .WithInstanceTag(instancetag)
                    .Apply(adapter);
            }
            catch (Exception ex)
            {
                Common.Log.Create(Common.LogSeverity.warning)
                    .WithHeader($"W4052-16: configuration failed to load {filename.Quote()}: {ex.Message}")
                    .WithExceptionData(ex)
                    .Submit();
            }
        }

        public static IPEndPoint ParseIPEndPoint(string svalue)
        {
            if (string.IsNullOrWhiteSpace(svalue))
                throw new ArgumentException($"E4056-28: endpoint argument required.");
            var casvep = svalue.Split(new char[] { ':' }, 2);
            if (2 != casvep.Length)
                throw new ArgumentException($"E4056-28: endpoint argument port specification required.");
            if (!int.TryParse(casvep[1], out var iport))
                throw new ArgumentException($"E4056-28: endpoint argument port specification malformed.");
            if (!IPAddress.TryParse(casvep[0], out var ipa))
                if ((ipa = Dns.GetHostEntry(casvep[0]).AddressList.FirstOrDefault()) is null)
                    throw new ArgumentException($"E4056-28: endpoint argument {casvep[0].Quote()} was not resolved.");
            return new IPEndPoint(ipa, iport);
        }

        #endregion Endpoints

        #region Type

        /// <summary>
        /// Resolves the name through PartialTypeResolver and takes the first public constructor
        /// that reflection reports. A type with no public constructor throws.
        /// </summary>
        private ConstructorInfo ResolveTypeConstructor(string typename)
        {
            if (string.IsNullOrWhiteSpace(typename))
                throw new ArgumentException($"E4849-06: element 'Node' requires 'type' attribute.");
            var t = Common.PartialTypeResolver.Resolve(typename);
            if (t is null)
                throw new ArgumentException($"E4849-07: node class [{typename}] was not found.");
            var c = t.GetConstructors().FirstOrDefault();
            if (c is null)
                throw new ArgumentException($"E4849-07: node class [{typename}] constructor was not found.");
            return c;
        }

        #endregion Type
    }
}
