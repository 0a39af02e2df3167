/*
 * Reads access rules from an XML document in the trust namespace or from a line-based text format,
 * and accumulates named groups and permissions in this instance. Parse methods return this, so
 * calls can be chained and repeated to add more rules. Apply then writes the collected rules into
 * a CubeNetACL. Group names are resolved only in Apply, so a permission may name a group defined
 * later in the document. In XML, groups hold selectors and permissions name groups; in text, each
 * capability lists its selectors directly.
 */
namespace BRIVOTEC.Security;

using BRIVOTEC.Network;
using BRIVOTEC.Security.Selectors;
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

public class CubeNetACLParser
{
    public const string TrustNamespaceURI = "quasadex:trust-5258";
    public override string ToString() { return GetType().Name; }
    /// <summary>
    /// The log header pads the parser's name, which is its type name, to 30 characters.
    /// </summary>
    protected void Trace(bool condition, Common.LogSeverity severity, string message, params object[] data)
    {
        if (condition) Common.Log.Create(severity)
          .WithHeader("[{0,-30}] {1}", this, message)
          .WithData(data)
          .Submit();
    }
    protected void Warning(string message) { Trace(true, Common.LogSeverity.warning, message); }
    public CubeNetACLParser ParseACL(XmlReader reader)
    {
        XmlDocument doc = new();
        doc.Load(reader);
        XmlElement root = doc.DocumentElement;
        // The root must be AccessControlList in the trust namespace, and this is checked before
        // any child is read.
        if (TrustNamespaceURI != root.NamespaceURI) { throw new ArgumentException($"E5258-28: unexpected namespace {root.NamespaceURI.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}."); }
        if ("AccessControlList" != root.LocalName) throw new ArgumentException($"E5258-29: unexpected element {root.Name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
        foreach (XmlElement child in GetChildElements(root))
        {
            switch (child.LocalName)
            {
                case "Group":
                    Group group = ParseGroup(child);
                    // Dictionary.Add throws on a repeated group name, including one that repeats a
                    // group from an earlier ParseACL call on the same parser.
                    _groups.Add(group.Name, group);
                    break;
                case "Permission": _permissions.Add(ParsePermission(child)); break;
                default: Warning($"W5258-30: element {child.LocalName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not used."); break;
            };
        }
        return this;
    }
    public CubeNetACLParser ParseText(TextReader reader)
    {
        string? line;
        StringSplitOptions o = StringSplitOptions.RemoveEmptyEntries;
        // Each line splits on ';' into "capabilities:selectors" clauses. For example, "read,write:
        // public; admin: ops.team/A1" gives read and write each a public selector, and gives admin
        // a user name selector.
        while ((line = reader.ReadLine()) != null)
        {
            // Only a '#' in the very first column marks a comment line.
            if (line.StartsWith("#")) continue;
            foreach (string list in SplitList(line, ';'))
            {
                // With a limit of two, only the first colon splits, so "x:a:b" has the selector
                // part "a:b". A clause with no colon, or with an empty side, gives fewer than two
                // parts and is skipped.
                string[] split = list.Split(new[] { ':' }, 2, o);
                if (split.Length >= 2)
                {
                    string[] capabilities = SplitList(split[0], ',');
                    string[] qualifiers = SplitList(split[1], ',');
                    // Text permissions carry no realm, so Apply uses them only when called with a
                    // null realm. Selectors are parsed again for each capability. A bad token
                    // throws after earlier permissions have already been stored.
                    foreach (Permission p in capabilities.Select(e => new Permission(e)))
                    {
                        p.Selectors.AddRange(qualifiers.Select(e => CredentialSelectorFactory.ParseSelector(e)));
                        _permissions.Add(p);
                    }
                }
            }
        }
        return this;
    }
    public CubeNetACLParser ParseText(string argument)
    {
        using StringReader reader = new(argument);
        return ParseText(reader);
    }
    /// <summary>
    /// Only permissions whose realm matches are applied. Each one adds one entry per selector of
    /// every named group, then one per direct selector, and every entry carries that single
    /// capability. An undefined group throws after earlier entries were already added to the list.
    /// </summary>
    public CubeNetACL Apply(CubeNetACL? givenacl = null, string? realm = null)
    {
        CubeNetACL acl = givenacl ?? new();
        foreach (Permission permission in _permissions.Where(p => p.MatchRealm(realm)))
        {
            foreach (string groupname in permission.GroupNames)
            {
                if (_groups.TryGetValue(groupname, out Group? group))
                {
                    foreach (ICredentialSelector selector in group.Selectors)
                    {
                        acl.AddEntry(selector, permission.Capability);
                    }
                }
                else
                    throw new ApplicationException($"E5259-05: group {groupname.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was undefined.");
            }
            foreach (ICredentialSelector selector in permission.Selectors)
            {
                acl.AddEntry(selector, permission.Capability);
            }
        }
        return acl;
    }
    private class Group
    {
        public string Name { get; }
        public List<ICredentialSelector> Selectors { get; } = new();
        public Group(string name) { Name = name; }
    }
    private class Permission
    {
        public string Capability { get; }
        public string? Realm { get; }
        public HashSet<string> GroupNames { get; } = new();
        public List<ICredentialSelector> Selectors { get; } = new();
        public Permission(string capability, string? realm = null) { Capability = capability; Realm = realm; }
        public bool MatchRealm(string? realm)
        {
            // Comparison ignores case, so "Main" matches "main". A null realm matches only null.
            return StringComparer.InvariantCultureIgnoreCase.Equals(Realm, realm);
        }
    }
    private readonly List<Permission> _permissions = new();
    private readonly Dictionary<string, Group> _groups = new();
    private Group ParseGroup(XmlElement g)
    {
        Group result;
        string? name = g.GetAttribute("Name");
        // A missing or blank Name is rejected, and the stored name is trimmed.
        if (name != null && !string.IsNullOrWhiteSpace(name))
        {
            result = new(name.Trim());
        }
        else
        {
            throw new ArgumentException("E5259-02: group missing 'Name' attribute.");
        }
        foreach (XmlElement child in GetChildElements(g))
        {
            ICredentialSelector selector;
            switch (child.LocalName)
            {
                case "CertificateHash": selector = ParseCertificateHash(child); break;
                case "KeyIdentifier": selector = ParseKeyIdentifier(child); break;
                case "UserName": selector = ParseUserName(child); break;
                // The Public element always gives the non-anonymous public selector, and its
                // content is not read.
                case "Public": selector = CredentialSelectorFactory.CreatePublicSelector(false); break;
                default:
                    Warning($"W5259-02: element {child.LocalName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not used.");
                    // Unknown elements are logged and skipped without adding a selector.
                    continue;
            }
            result.Selectors.Add(selector);
        }
        return result;
    }
    private ICredentialSelector ParseUserName(XmlElement e)
    {
        return CredentialSelectorFactory.CreateUserNameSelector(GetInnerText(e));
    }
    private Permission ParsePermission(XmlElement e)
    {
        string? capability = NormalizeString(e.GetAttribute("Capability"));
        // A blank Realm attribute becomes null, so the permission applies when Apply is called
        // without a realm.
        Permission p = new(capability!, NormalizeString(e.GetAttribute("Realm")));
        // Group names may be separated by whitespace, commas or semicolons. The set drops repeats,
        // so "admins, ops;admins" gives {admins, ops}.
        foreach (string groupname in e.InnerText
            .Split(new[] { ' ', ',', ';', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            p.GroupNames.Add(groupname.Trim());
        }
        return p;
    }
    private ICredentialSelector ParseCertificateHash(XmlElement e)
    {
        return CredentialSelectorFactory.CreateCertificateHashSelector(GetInnerText(e));
    }
    private ICredentialSelector ParseKeyIdentifier(XmlElement e)
    {
        return CredentialSelectorFactory.CreateKeyIdentifierSelector(GetInnerText(e));
    }
    private string GetInnerText(XmlElement e)
    {
        return e.InnerText.Trim();
    }
    private IEnumerable<XmlElement> GetChildElements(XmlElement p)
    {
        // Only direct child elements in the trust namespace are returned; other nodes and
        // namespaces are passed over.
        return p.ChildNodes.OfType<XmlElement>().Where(e => e.NamespaceURI == TrustNamespaceURI);
    }
    private string? NormalizeString(string? argument)
    {
        return string.IsNullOrWhiteSpace(argument) ? null : argument.Trim();
    }
    private string[] SplitList(string argument, params char[] separators)
    {
        // Empty pieces between separators are dropped before each remaining piece is trimmed.
        return argument.Split(separators, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .ToArray();
    }
}
