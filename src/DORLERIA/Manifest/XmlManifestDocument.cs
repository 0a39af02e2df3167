/// standard xml document or manifest.

using Common;
using Common.Collections;
using Common.Xml;
using DORLERIA.Exceptions;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Validation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Text.RegularExpressions;
using System.Xml.Schema;

#nullable enable

namespace DORLERIA.Manifest
{
  /// <summary>
  ///   An XML document with DORLERIA manifest semantics.</summary>
  /// <remarks>
  ///   This type is parameterizable with a lazily-evaluated XmlSchema instance that can be configures configured
  ///   and cached elsewhere to improve performance.</remarks>

  internal class XmlManifestDocument : XmlDocument, IPublicationManifest, IPublicationManifestTemplate
  {
    /// <summary>
    /// Filled only by ReportValidationEvent while ValidateSchema runs, and replaced with a new
    /// empty list on every Invalidate, so edits drop any errors from the last validation. Error and
    /// ValidateErrors both read this list.
    /// </summary>
    private List<Exception>?                                        _validationerrors;
    /// <summary>
    /// Each cache below is built in Invalidate or one of the Invalidate* helpers and parses the XML
    /// only on first access. Mutators replace a cache with a fresh Lazy after editing the document,
    /// so the next read parses the edited XML again.
    /// </summary>
    private Lazy<TransformationRules>?                              _transformations;
    private Lazy<SharingParticipant[]>?                             _participants;
    private Lazy<PublicationReference[]>?                           _references;
    private Lazy<PublicationResult[]>?                              _publications;
    private Lazy<ManifestKeywordList>                               _keywords;
    private Lazy<DateTime>                                          _publicationdate;
    private Lazy<PublisherInfo?>                                    _publisherinfo;
    private Lazy<ManifestKind>                                      _collectiontemplate;
    private Lazy<ServiceDescriptor[]>                               _services;
    private Lazy<PublicationACL>                                    _accesscontrol;
    private Lazy<string?>                                           _publicationidentifier;
    /// <summary>
    /// Binds the prefix "m" used by every XPath in this class; it is built on first use, so the
    /// root element must exist by then.
    /// </summary>
    private Lazy<XmlNamespaceManager>                               _nm;
    /// <summary>
    /// Both sets are read by ReadRepositories from different containers, so Publishers also holds
    /// m:Repository children.
    /// </summary>
    private Lazy<OrderedSet<string>>                                _repositories, _publishers;
    private Lazy<string?>                                           _collectionuri, _maincontenturi, _description, _displayname, _commonname;
    /// <summary>
    /// Holds Anchor children decoded from Base32 and keyword texts passed through ToSHA256, in
    /// document order.
    /// </summary>
    private Lazy<byte[][]>                                          _anchors;
    private Lazy<string?>                                           _author;
    private Lazy<XmlSchema?>?                                       _schema;

    public PublicationACL           AccessControl    {get{return _accesscontrol.Value;}}
    
    public IEnumerable<byte[]>      Anchors          {get{return _anchors.Value;}}
    
    public string?                  Author           {get{return _author.Value;}}

    public string?                  CollectionURI    {get{return _collectionuri.Value;}}
    
    public ManifestKind             CollectionTemplate {get {return _collectiontemplate.Value;}}
    
    public string?                  CommonName       {get{return _commonname.Value;}}

    public string?                  Description      {get{return _description.Value;}}
    
    public string?                  DisplayName      {get{return _displayname.Value;}}
    
    /// <summary>
    /// Joins the messages of every recorded validation event with newlines into one
    /// ApplicationException, or returns null when ValidateSchema recorded nothing.
    /// </summary>
    public Exception? Error => _validationerrors.Any() ? new ApplicationException("E4424-04: manifest validation failed:\n" + _validationerrors.Select(e => e.Message).ToSeparatorList("\n")) : null;
    
    public IEnumerable<string>      KeywordTexts     => Keywords.Select(s => s.Text);
    
    public IEnumerable<ManifestKeyword> Keywords     { get { return _keywords.Value; }}

    /// <summary>
    /// Used to pick the manifest schema out of the schema set.
    /// </summary>
    public static string            ManifestNamespaceURI => "quasadex:schema:manifest";
    
    public string?                  MainContentURI   {get{return _maincontenturi.Value;}}
    
    /// <summary>
    /// Needs a loaded root element; the root's local name doubles as the manifest kind.
    /// </summary>
    public string                   ManifestKindText => DocumentElement!.LocalName;

    private XmlNamespaceManager NM => _nm.Value;

    public IEnumerable<SharingParticipant> Participants {get{return _participants.Value;}}

    /// <summary>
    ///   Introspect publication identifier from the manifest as stored with the manifest.</summary>
    /// <remarks>
    ///   The publication identifier is dependent on the standard template of the manifest. This area is evolving.</remarks>

    public string?                   PublicationIdentifier {get {return _publicationidentifier.Value;}}
    
    public DateTime PublicationDate => _publicationdate.Value;

    public IEnumerable<PublicationResult> Publications {get{return _publications.Value;}}

    public PublisherInfo? PublisherInfo => _publisherinfo.Value;

    public IEnumerable<string> Publishers {get{return _publishers.Value;}}

    public IEnumerable<PublicationReference> References {get{return _references.Value;}}
    
    public IEnumerable<string>      Repositories     {get{return _repositories.Value;}}
    
    public IEnumerable<ServiceDescriptor> Services   {get{return _services.Value;}}
    
    /// <summary>
    /// Evaluated once; returns null when the schema set holds no schema for ManifestNamespaceURI.
    /// </summary>
    public XmlSchema?          Schema           {get{return _schema!.Value;}}
    
    /// <summary>
    /// Parses the root's local name case-sensitively, so a root named UserManifest gives
    /// ManifestKind.UserManifest; when parsing fails, TryParse leaves the enum's default value.
    /// </summary>
    public ManifestKind Template                  { get{ Enum.TryParse(ManifestKindText, out ManifestKind template); return template; } }

    /// <summary>
    /// Null when the manifest has no m:Transformations element or it has no child elements.
    /// </summary>
    public TransformationRules?     Transformations  {get{return _transformations!.Value;}}

    public IEnumerable<Exception>?  ValidateErrors   {get{return _validationerrors;}}

    /// <summary>
    ///   Initializes a new instance of the <see cref="XmlManifestDocument"/> class.</summary>
    /// <param name="schemaset">An xml schema set. This might be obtained from a lazy cache.</param>
    public XmlManifestDocument(XmlSchemaSet? schemaset)
    {
      Schemas = schemaset;           // assign schemas before loading template

      // Since no cache reads DocumentElement until first access, the document can be loaded after
      // construction.
      Invalidate();                    // set lazy initialization semantics but don't materialize anything yet
    }

    /// <summary>
    /// Gates the validation warnings so they are only logged when tracing is enabled for this type.
    /// </summary>
    protected bool Verbose       => ClassTrace.IsTraceEnabled(typeof(XmlManifestDocument));

    /// <summary>
    /// Serializes through the overridden Save, so the text is indented and has no XML declaration.
    /// </summary>
    public string ToDebugString()
    {
      using var ms = new MemoryStream();
      using var tr = new StreamReader(ms);
      Save(ms);
      // Save leaves the stream positioned at its end; without rewinding, ReadToEnd would return an
      // empty string.
      ms.Position = 0;
      return tr.ReadToEnd();
    }

    /// <summary>
    /// Throws an ApplicationException with the given message, or a generic code when none is
    /// supplied.
    /// </summary>
    protected void Check(bool condition, string? message = null)
    {
      if (!condition)
      {
        throw new ApplicationException(message ?? "M4515-04: manifest document check.");
      }
    }

    /// <summary>
    /// Only logs when condition is true and never throws, so callers pass Verbose or true to decide
    /// whether it fires.
    /// </summary>
    protected void Warning(bool condition, string message, params object[] data)
    {
      if (condition) Log.CreateWarning().WithHeader(message).WithStackTrace().WithData(data).Submit();
    }

    /// <summary>
    /// Resets every cache and the validation error list at once; called from the constructor and
    /// after SetPropertyText or RemoveContainer change the document. The single-cache helpers are
    /// used when an edit touches only one section.
    /// </summary>
    private void Invalidate()
    {
      _schema                = new Lazy<XmlSchema?>(ValidateXmlSchema);
      _validationerrors      = new List<Exception>();
      _displayname           = new (() => ReadString("m:DisplayName"));
      _collectionuri         = new (() => ReadString("m:CollectionURI"));
      _maincontenturi        = new (() => ReadString("m:MainContentURI"));
      _transformations       = new (() => ReadTransformations("m:Transformations"));
      _publications          = new (() => ReadPublications($"m:Publications/m:Publication").ToArray());
      _services              = new (() => ReadServiceDescriptors("m:Services/m:Service").ToArray());
      _participants          = new (() => ReadParticipants($"m:Participants").ToArray());
      _description           = new (() => ReadString("m:Description"));
      _commonname            = new (() => ReadString("m:CommonName"));
      _anchors               = new (() => ValidateAnchors().ToArray());
      // Recreated too, so a root element in another namespace is picked up on the next query.
      _nm                    = new (ValidateNamespaceManager);
      _author                = new (() => ReadString("m:Author"));
      _publicationidentifier = new (ValidatePublicationIdentifier);
      _collectiontemplate    = new (() => ReadManifestKind("m:CollectionTemplate"));
      // A missing PublicationDate gives default(DateTime); a malformed one throws when
      // PublicationDate is first read.
      _publicationdate       = new (() => ReadDateTime("m:PublicationDate", optional: true));
      _publisherinfo         = new (() => ReadPublisherInfo("m:PublisherInfo"));

      // These caches have their own reset helpers, which mutators also call on their own after
      // editing one section.
      InvalidateRepositories();
      InvalidatePublishers();
      InvalidateAccessControl();
      InvalidateReferences();
      InvalidateKeywords();
    }

    private void InvalidateReferences()
    {
      _references = new (() => ReadReferences("m:References/m:Reference").ToArray());
    }

    private void InvalidateAccessControl()
    {
      _accesscontrol = new (() => ReadAccessControl("m:AccessControl"));
    }

    private void InvalidateRepositories()
    {
      _repositories = new (() => ReadRepositories("m:Repositories"));
    }

    private void InvalidatePublishers()
    {
      // Same reader as repositories, so SetPublishers must write m:Repository children for them to
      // be read back.
      _publishers = new (() => ReadRepositories("m:Publishers"));
    }

    private void InvalidateKeywords()
    {
      // A fresh list is built from the m:Text elements on next access.
      _keywords = new (ValidateKeywords);
    }

    /// <summary>
    /// FirstOrDefault yields null when no schema in the set targets the manifest namespace.
    /// </summary>
    private XmlSchema? ValidateXmlSchema()
    {
      return Schemas!.Schemas(ManifestNamespaceURI).OfType<XmlSchema>().FirstOrDefault();
    }

    private XmlNamespaceManager ValidateNamespaceManager()
    {
      // Shares the document's NameTable so prefix lookups use the same atomized names.
      var nm = new XmlNamespaceManager(NameTable);

      // The prefix maps to whatever namespace the root uses, not necessarily ManifestNamespaceURI,
      // so XPath queries follow the loaded document.
      nm.AddNamespace("m", DocumentElement!.NamespaceURI);
      return nm;
    }

    /// <summary>
    ///   Extract a list of keywords from the document.</summary>

    private ManifestKeywordList ValidateKeywords()
    {
      var list = new ManifestKeywordList();

      // Only m:Text children of m:Keywords become keywords; m:Anchor siblings are left to
      // ValidateAnchors.
      list.AddRange(DocumentElement!.SelectNodes("m:Keywords/m:Text", NM).OfType<XmlElement>().Select(ExtractManifestKeyword));

      return list;
    }

    /// <summary>
    ///   Extract a keyword structure from its XmlElement data.</summary>

    public static ManifestKeyword ExtractManifestKeyword(XmlElement? e)
    {
      // Public and static so keyword elements can be parsed outside a document; the text is
      // trimmed and both flags are optional attributes.
      if (e == null) throw new ArgumentNullException(nameof(e));
      return new ManifestKeyword()
      {
        Text           = e.InnerText?.Trim() ?? string.Empty,
        IsImplicit     = e.ReadAttributeBoolean("Implicit", optional: true),
        IsCaseSensitive= e.ReadAttributeBoolean("CaseSensitive", optional: true),
      };
    }

    /// <summary>
    ///   Return a set of anchors 'scathered through the document</summary>

    private IEnumerable<byte[]> ValidateAnchors()
    {
      // Every m:Keywords element is expanded through ExtractAnchors; because the iterator runs
      // inside the lazy ToArray, an unsupported child element throws on first access to Anchors.
      return DocumentElement!.SelectNodes("m:Keywords", NM).OfType<XmlElement>().SelectMany(ExtractAnchors);
    }

    /// <summary>
    ///   Determine the publication identifier according to the manifest template.</summary>

    private string? ValidatePublicationIdentifier()
    {
      // The template parsed from the root element decides which element holds the identifier; any
      // other template, including a root name that does not parse, falls back to
      // m:PublicationIdentifier.
      return this.Template switch
      {
        ManifestKind.RepositoryManifest => ReadString("m:Location"),        // the public bootstrap location defines a repository
        ManifestKind.UserManifest       => ReadString("m:UPN"),             // the user personal name defines a user manifest
        _                               => ReadString("m:PublicationIdentifier"),
      };
    }

    /// <summary>
    ///   Read a string from a container.</summary>

    private string? ReadString(string xpath, XmlElement? container = null)
    {
      // XPaths are relative, so they resolve against the root unless a container element is given.
      container ??= DocumentElement!;

      // Only the first match is used; later duplicates are ignored.
      var node = container.SelectSingleNode(xpath, NM);

      // An element yields its concatenated descendant text and an attribute its value, so
      // "@Relation" reads an attribute; a missing node gives null and any other node kind, such as
      // a text() match, throws.
      return node switch
      {
        XmlElement   ve     => ve.InnerText,
        XmlAttribute ae     => ae.Value,
        null                => null,
        _                   => throw new NotSupportedException($"E4424-03: node {node.NodeType.ToString()} was not supported.")
      };
    }

    /// <summary>
    ///   Read an optional XML DateTime.</summary>

    private DateTime ReadDateTime(string xpath, XmlElement? container = null, bool optional = false)
    {
      // Parsed with DateTime.TryParse and the current culture; malformed text throws E4983-09 even
      // when the element is optional.
      var text = ReadString(xpath, container);

      if (text != null)
      {
        return DateTime.TryParse(text, out var value) ? value : throw new ArgumentException("E4983-09: datetime argument malformed.");
      }

      // An absent optional element yields default(DateTime) rather than null.
      if (optional) return default;
        
      throw new ArgumentException("E4983-08: element " + xpath.Quote() + " required.");
    }

    /// <summary>
    ///   Read access control list.</summary>

    private PublicationACL ReadAccessControl(string xpath)
    {
      // Absent AccessControl yields an empty ACL, so callers never see null.
      var node = DocumentElement!.SelectSingleNode(xpath, NM);

      return node switch
      {
        XmlElement element  => ReadAclFromElement(element),
        null                => new PublicationACL(),
        _                   => throw new ArgumentException("E4424-05: node type not supported.")
      };
    }

    /// <summary>
    ///   Extract ACL elements from content assumes a simple model.</summary>

    private PublicationACL ReadAclFromElement(XmlElement element)
    {
      // Each child element's local name must match a PublicationPermission member exactly, case
      // included; its text lists the user names granted that permission.
      var acl = new PublicationACL();

      foreach (var e in element.ChildNodes.OfType<XmlElement>())
      {
        if (!Enum.TryParse(e.LocalName, false, out PublicationPermission permission))
        {
          throw new ArgumentException("E4424-06: permission " + e.LocalName.Quote() + " was not accepted.");
        }

        // Names are split on spaces, line feeds and carriage returns, so text "a b" under one
        // permission element yields two entries with that permission; tabs are not separators.
        foreach (var name in e.InnerText.Split([' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray())
        {
          acl.WithEntry(name, permission);
        }
      }

      return acl;
    }

    /// <summary>
    ///   Read a collection of keywords and return them.</summary>

    private HashSet<string> ReadKeywords(string xpath)
    {
      // Collects the non-blank element texts, trimmed, with exact-case duplicates removed, and
      // returns them as a new set.
      var list = DocumentElement!.SelectNodes(xpath, NM).OfType<XmlElement>().Select(e => e.InnerText).Where(e => !string.IsNullOrWhiteSpace(e)).Select(e => e.Trim()).ToHashSet();

      return [..list];
    }

    /// <summary>
    ///     Read a collection of repositories.</summary>
    private OrderedSet<string> ReadRepositories(string xpath)
    {
      // Each m:Repository text is normalized before Distinct, so two spellings that normalize
      // alike appear once, and OrderedSet keeps document order.
      var list = DocumentElement!.SelectNodes(xpath + "/m:Repository", NM).OfType<XmlElement>().SelectMany(ReadRepository).Distinct();

      return new OrderedSet<string>(list);
    }

    private IEnumerable<string> ReadRepository(XmlElement e)
    {
      // Yields exactly one normalized URI, so SelectMany maps elements one to one.
      yield return RepositoryUriValidator.NormalizeRepositoryURI(e.InnerText);
    }

    private TransformationRules? ReadTransformations(string xpath)
    {
      TransformationRules? rules = null;

      // "m:*" matches only child elements in the root's namespace; each becomes a rule named by
      // its local name.
      foreach (var child in DocumentElement!.SelectNodes(xpath + "/m:*", NM).OfType<XmlElement>())
      {
        // The rules object is created lazily, so an empty container still yields null.
        rules = rules ?? new TransformationRules();

        // GetAttribute returns an empty string when ApplyTo is absent, so such a rule gets an
        // empty target.
        rules.AddRule(child.LocalName, child.GetAttribute("ApplyTo"));
      }

      return rules;
    }

    /// <summary>
    /// Deferred: nothing is read until enumerated, which lets GetNotifications reuse it for
    /// participant notifications.
    /// </summary>
    private IEnumerable<PublicationResult> ReadPublications(string xpath)
    {
      foreach (var element in DocumentElement!.SelectNodes(xpath, NM).OfType<XmlElement>())
      {
        yield return ReadPublication(element);
      }
    }

    private PublicationResult ReadPublication(XmlElement e)
    {
      var pr = new PublicationResult();

      // ContentKey and ContentType are read without the optional flag, while Index is optional.
      pr.ContentKey   = e.ReadAttributeBinary32("ContentKey");
      pr.ContentType  = e.ReadAttributeString("ContentType");
      pr.Index        = e.ReadAttributeString("Index", optional: true);
      pr.Bindings     = [];

      foreach (var bindingElement in e.SelectNodes("m:Binding", NM).OfType<XmlElement>())
      {
        var eb = new PublicationBinding();

        eb.AnchorKey      = bindingElement.ReadAttributeBinary32("AnchorKey");
        eb.RepositoryURI  = bindingElement.ReadAttributeString("RepositoryURI");
        eb.PublicationTime= bindingElement.ReadAttributeDateTime("PublicationTime", optional: true);
        // Every binding read back is marked Published, even though SetPublications writes only
        // Attached bindings.
        eb.Disposition    = PublicationBindingDisposition.Published;
        pr.Bindings.Add(eb);
      }

      return pr;
    }

    private PublisherInfo? ReadPublisherInfo(string xpath)
    {
      PublisherInfo? info = null;
      // Returns null when the element is absent; PublisherName and Version are read without the
      // optional flag.
      if (DocumentElement!.SelectSingleNode(xpath, NM) is XmlElement element)
      {
        info                     = new PublisherInfo();
        info.PublisherName       = element.ReadAttributeString("PublisherName");
        info.Version             = element.ReadAttributeInt32("Version");
        info.PublicationTime     = element.ReadAttributeDateTime("PublicationTime", optional: true);
      }
      return info;
    }

    private IEnumerable<SharingParticipant> ReadParticipants(string xpath)
    {
      // iterate participants
    
      foreach (var element in DocumentElement!.SelectNodes(xpath + "/m:Participant", NM).OfType<XmlElement>())
      {
        // Deferred per element; the participants cache materializes it with ToArray.
        yield return ReadParticipant(element);
      }
    }

    private SharingParticipant ReadParticipant(XmlElement element)
    {
      var sp   = new SharingParticipant();

      // read attributes and map values

      sp.UserName = element.ReadAttributeString("UserName");

      // When Role is absent, the participant keeps whatever default SharingParticipant assigns.
      if (element.ReadAttributeString("Role", optional: true) is string role)
      {
        // Matches role names ignoring case.
        if (Enum.TryParse<SharingRole>(role, true, out var rvalues))
        {
          // On a successful parse, this assigns the parsed role unchanged.
          sp.Role = rvalues as SharingRole? ?? default;
        }
        else
        {
          // An unknown role only logs a warning and maps to Unspecified, so reading never fails on
          // it.
          Warning(true, "W4545-06: participant role " + role.Quote() +  " was not supported.");
          sp.Role = SharingRole.Unspecified;
        }
      }

      return sp;
    }

    private PublicationReference ReadReference(XmlElement element)
    {
      // Attributes are read through ReadString with the element as container, so a missing one
      // gives null.
      return new PublicationReference()
      {
        PublicationIdentifier = element.InnerText?.Trim(),
        RepositoryLocation    = ReadString("@Repository", element),
        Relation              = ReadString("@Relation", element),
      };
    }

    private IEnumerable<PublicationReference> ReadReferences(string xpath)
    {
      // iterate references
    
      foreach (var element in DocumentElement!.SelectNodes(xpath, NM).OfType<XmlElement>())
      {
        yield return ReadReference(element);
      }
    }

    /// <summary>
    ///   Convert manifest kind.</summary>

    private ManifestKind ReadManifestKind(string xpath)
    {
      // Absent element gives Unspecified; on text that does not parse, TryParse overwrites value
      // with the enum's default value and a warning is logged.
      ManifestKind value          = ManifestKind.Unspecified;
      string? kindstring          = ReadString(xpath);
      if (kindstring != null && !Enum.TryParse<ManifestKind>(kindstring, out value))
      {
        Warning(true, "W4951-05: manifest kind argument " + kindstring.Quote() +  " was not supported.");
      }
      return value;
    }

    private IEnumerable<ServiceDescriptor> ReadServiceDescriptors(string xpath)
    {
      // iterate services

      foreach (var element in DocumentElement!.SelectNodes(xpath, NM).OfType<XmlElement>())
      {
        yield return ReadServiceDescriptor(element);
      }
    }

    /// <summary>
    /// Kind is read without the optional flag; Location is optional.
    /// </summary>
    private ServiceDescriptor ReadServiceDescriptor(XmlElement element)
    {
      // read attributes and map values

      return new ServiceDescriptor()
      {
        ServiceKind = element.ReadAttributeString("Kind"),
        Location    = element.ReadAttributeString("Location", optional: true ),
      };
    }

    /// <summary>
    /// Validation callback: every event is recorded, whatever its severity, so Error and
    /// ValidateErrors see it.
    /// </summary>
    private void ReportValidationEvent(object? sender, ValidationEventArgs e)
    {
      string? posinfo = null;

      _validationerrors!.Add(e.Exception);

      if (e.Exception is XmlSchemaException xse)
      {
        posinfo = " at (" + xse.LineNumber.ToString() + "," + xse.LinePosition.ToString() + ")";
      }

      Warning(Verbose, "W4431-10: XML manifest validation failed" + posinfo + ":", e.Exception);
    }

    /// <summary>
    ///   Validate the manifest with the default schema.</summary>

    internal bool ValidateSchema(bool nothrow)
    {
      // Clearing first keeps events from an earlier run out of this result.
      _validationerrors!.Clear();

      Validate(ReportValidationEvent);
     
      if (_validationerrors!.Any())
      {
        Warning(Verbose, "W4440-01: XML manifest schema error:", _validationerrors.Select(e => e.Message).ToSeparatorList("\n"), ToDebugString());

        if (!nothrow)
        {
          // All collected errors are passed together, not just the first one.
          throw new ManifestValidationException("E4435-11: DORLERIA manifest " + ManifestKindText.Quote() + " schema validation:", _validationerrors);
        }
      }    
      return _validationerrors.Count == 0;
    }

    // manipulators:
    //
    // these manipulators operate on documents and are not expected to be thread safe
    
    private static object _schemalock = new object();

    /// <summary>
    /// A name without a colon, such as "DisplayName", becomes "m:DisplayName"; anything containing
    /// a colon is used as a full XPath.
    /// </summary>
    public string? GetPropertyText(string propname)
    {
      propname = propname.Contains(':') ? propname : "m:" + propname;   // tolerate namespace-free queries

      return ReadString(propname);
    }

    /// <summary>
    /// Always prefixes "m:"; a missing element gives false, and text that bool.Parse rejects, such
    /// as "1" or "yes", throws FormatException.
    /// </summary>
    public bool GetPropertyBoolean(string propname)
    {
      bool value = false;

      string qname = "m:" + propname;

      string? text = ReadString(qname);

      if (text != null)
      {
        value =  bool.Parse(text);
      }

      return value;
    }

    /// <summary>
    /// Read directly from the document on every call instead of from a cache, and selects
    /// Notification elements under the participant whose UserName matches.
    /// </summary>
    public IEnumerable<PublicationResult> GetNotifications(SharingParticipant sp)
    {
      return ReadPublications("m:Participants/m:Participant[@UserName=" + sp.UserName.Quote() + "]/m:Notification");
    }

    /// <inheritdoc/>
    public override void Save(Stream s)
    {
      // Serializing does not change content, so the caches stay valid; the writer is flushed when
      // disposed before returning.
      using var writer = XmlWriter.Create(s, new XmlWriterSettings() { Indent = true, OmitXmlDeclaration = true });

      WriteTo(writer);
      // Invalidate() doesn't make sense here
    }

    /// <summary>
    /// Throwing form used when a failed validation should stop the caller.
    /// </summary>
    public void ValidateSchema() => ValidateSchema(nothrow: false);

    /// <summary>
    /// Blank values count as absent and others are trimmed, so "  x  " is written as "x"; absent
    /// values remove the element unless required, which throws.
    /// </summary>
    public void SetPropertyText(string propname, string? value, bool required = false )
    {
      value = string.IsNullOrWhiteSpace(value ) ? null : value.Trim();
              
      if (value == null && required)
      {
        throw new ArgumentException("E4950-05: property " + propname.Quote() + " value required.");
      }
        
      if (value != null)
      {
        var e = GetContainer(propname);
        // Setting InnerText replaces all existing children of the element with one text node.
        e.InnerText = value;
        // Resets all caches because the property could be any element the caches read.
        Invalidate();
      }
      else
      {
        RemoveContainer(propname);
      }
    }

    public void RemoveProperty(string propname)
    {
      RemoveContainer(propname);
    }

    public void SetPermission(string username, PublicationPermission permission)
    {   
      // Builds the ACL from the current one plus the new entry, then stores it in replace mode.
      var acl = AccessControl.WithEntry( username, permission );

      SetPermissions(acl, replace: true );
    }

    /// <summary>
    /// With replace the given ACL is normalized and written alone; otherwise it is merged into the
    /// current ACL before writing.
    /// </summary>
    public void SetPermissions(PublicationACL acl, bool replace = false)
    {
      // Must be read before the element is emptied: if the cache were still unmaterialized, it
      // would later parse the empty element and the merge would lose existing entries.
      var existing = AccessControl; 
      var merged   = replace ? acl.Normalize() : existing.Merge(acl);
      var element  = GetContainer("AccessControl");

      // RemoveAll also drops attributes of the AccessControl element.
      element.RemoveAll();

      foreach (var e in WriteAclToElements(merged))
      {
        element.AppendChild(e);
      }
      
      // Only the ACL cache is reset; other sections were not touched.
      InvalidateAccessControl();
    }

    public void SetPublications(IEnumerable<PublicationResult> publications, SharingParticipant? sp)
    {
      // A null sequence acts as empty, which simply clears the container.
      publications = publications ?? [];

      var tag       = sp == null ? "Publication" : "Notification";
      // Without a participant, results go to m:Publications as Publication elements; otherwise
      // they go as Notification elements inside that participant's element, which is created if
      // missing.
      var container = sp == null ? GetContainer("Publications", true) : GetParticipant(sp, true);
    
      // reset the container

      while (container.FirstChild != null)
      {
        // Removes every child, including any other content of a participant element.
        container.RemoveChild(container.FirstChild);
      }
      
      // write publications elements
      
      foreach (var su in publications)
      {
        // skip publication results without any published reocrds
        
        var anychanges = su.Bindings!.Where(eb => eb.Disposition == PublicationBindingDisposition.Attached).ToArray();

        // A result whose bindings include no Attached one is not written at all.
        if (anychanges.Length == 0) continue;
        
        var pe = CreateElement(tag, DocumentElement!.NamespaceURI);
      
        SetAttributeKey(pe, "ContentKey"      ,su.ContentKey);
        pe.SetAttribute("ContentType"         ,su.ContentType);
        pe.SetAttribute("Index"               ,su.Index);

        foreach (var eb in anychanges)
        {
          var pbe      = CreateElement("Binding", DocumentElement!.NamespaceURI);
          SetAttributeKey(pbe, "AnchorKey"     ,eb.AnchorKey);
          pbe.SetAttribute("RepositoryURI"     ,eb.RepositoryURI);
          // The "O" round-trip format keeps the full time and kind for reading back.
          pbe.SetAttribute("PublicationTime"   ,eb.PublicationTime.ToString("O"));
          pe.AppendChild(pbe);
        }

        container.AppendChild(pe);
      }

      // Only the publications cache is reset; for notifications it is reset all the same.
      _publications = new (() => ReadPublications($"m:Publications/m:Publication").ToArray());
    }

    public void SetKeywords(IEnumerable<ManifestKeyword> keywords)
    {
      // Removes only Text children, so anchors in the container survive.
      if (GetContainer("Keywords", createif: false) is XmlElement container)
      {
        foreach (var old in container.SelectNodes("m:Text", NM)!.OfType<XmlElement>().ToArray()) container.RemoveChild(old);
      }
      // Reset before AddKeywords, so it re-reads the now keyword-free container and starts from an
      // empty list.
      InvalidateKeywords();
      AddKeywords(keywords);
    }

    public void SetKeywords(params string[] keywords)
    {
      // Unlike the other overload, this keeps existing keywords; new ones get default flags.
      AddKeywords(keywords.Select(e => new ManifestKeyword(){ Text = e }));
    }
      
    public void AddKeywords(IEnumerable<ManifestKeyword> keywords)
    {
      // Tracks whether the list accepted any keyword, so an add that changes nothing leaves the
      // XML untouched.
      var isdirty = false;

      foreach (var e in keywords)
      {
        // Adds into the cached list, so the list decides what counts as a duplicate.
        if (_keywords.Value.Add(e))
        {
          isdirty = true;
        }        
      }

      if (isdirty)
      {
        var container = GetContainer("Keywords");
        // The Text elements of the Keywords container are rewritten from the list; Anchor elements
        // in it are kept.
        foreach (var old in container.SelectNodes("m:Text", NM)!.OfType<XmlElement>().ToArray()) container.RemoveChild(old);

        // The cache still holds the updated list here because it is reset only after writing;
        // resetting earlier would rewrite from the old XML.
        foreach (var keyword in Keywords)
        {
          var element = CreateElementLocal("Text");

          element.InnerText = keyword.Text ?? string.Empty;
          element.WriteAttributeBoolean("Implicit", keyword.IsImplicit, false);
          element.WriteAttributeBoolean("CaseSensitive", keyword.IsCaseSensitive, false);
          container.AppendChild(element);
        }

        // Forces the next read to parse the rewritten elements.
        InvalidateKeywords();
      }
    }

    public void AddAnchor(byte[] anchor)
    {
      // Stored as Base32 text, the same form ExtractAnchors decodes.
      var key       = anchor.ToBase32();
      var container = GetContainer("Keywords");
    
      // An anchor already present with the same Base32 text is not added twice; the anchors cache
      // is reset when one is added.
      if (container!.SelectSingleNode("m:Anchor[text() = " + key.CQuote() + "]", NM) is not XmlElement element)
      {
        // Creates the Keywords container if needed; only the anchors cache is reset, so the
        // keyword list is unaffected.
        element = CreateElement("Anchor", DocumentElement!.NamespaceURI);
        element.InnerText = key;
        container.AppendChild(element);
        _anchors = new (() => ValidateAnchors().ToArray());
      }
    }

    public void SetPublishers(IEnumerable<string> locations)
    {
      XmlElement? container = null;

      // Select is deferred, so each location is normalized during the loop below.
      locations = locations.Select(RepositoryUriValidator.NormalizeRepositoryURI);

      // Dropping the old container resets all caches through RemoveContainer when one existed.
      RemoveContainer("Publishers");

      foreach (var location in locations)
      {
        // The container is created on the first location only, so empty input leaves no Publishers
        // element.
        container = container ?? GetContainer("Publishers");

        var element       = CreateElement("Repository", DocumentElement!.NamespaceURI);
        element.InnerText = location;

        container.AppendChild(element);
      }

      // Duplicates are written as given; reading them back with Distinct collapses them.
      InvalidatePublishers();
    }

    /// <summary>
    /// Adds a reference only when no existing one matches its identifier, relation and repository;
    /// a missing identifier makes NormalizeText throw ArgumentNullException.
    /// </summary>
    public void AddReference(PublicationReference pubref)
    {
      var container = GetContainer("References");
      string? xpath;

      // Optional parts normalize to null, which the query turns into a requirement that the
      // attribute be absent.
      var orelation = NormalizeText(pubref.Relation, true);
      var orepository = NormalizeText(pubref.RepositoryLocation, true);

      xpath  = NormalizeText(pubref.PublicationIdentifier);
      // For a reference with no relation or repository, the query requires equal text and neither
      // attribute; it compares against normalized values, while new elements store the raw values.
      xpath  = "m:Reference[text()=" + xpath.Quote() + 
               " and " + (orelation == null ? "not(@Relation)" : "@Relation=" + orelation.Quote()) +  
               " and " + (orepository == null ? "not(@Repository)" : "@Repository=" + orepository.Quote()) +  
               "]";

      // Only an unmatched reference is appended and only then is the references cache reset.
      if (container.SelectSingleNode(xpath, NM) is not XmlElement element)
      { 
        element = CreateElement("Reference", DocumentElement!.NamespaceURI);
                    
        if (pubref.Relation != null)
        {
          element.SetAttribute("Relation", pubref.Relation);
        }

        if (pubref.RepositoryLocation != null)
        {
          element.SetAttribute("Repository", pubref.RepositoryLocation);
        }

        element.InnerText = pubref.PublicationIdentifier;
        container.AppendChild(element);
        InvalidateReferences();
      }
    }

    public void AddRepository(string location)
    {
      location = RepositoryUriValidator.NormalizeRepositoryURI(location);

      // Compared after normalization and ignoring case against the cached list.
      if (!Repositories.Any(u => u.Equals(location, StringComparison.InvariantCultureIgnoreCase)))
      {
        var container = GetContainer("Repositories");
        var element   = CreateElement("Repository", DocumentElement!.NamespaceURI); 
      
        element.InnerText = location;
        container.AppendChild(element);
        InvalidateRepositories();
      }
    }

    /// <summary>
    /// Existing entries are compared case-sensitively here, and the arguments are collapsed by a
    /// HashSet, so the written order follows set enumeration.
    /// </summary>
    public void AddRepositories(IEnumerable<string> arguments)
    {
      var existing = Repositories.ToHashSet();

      var add = arguments.Select(RepositoryUriValidator.NormalizeRepositoryURI).Where(u => !existing.Contains(u)).ToHashSet();

      if (add.Any())
      {
        var container = GetContainer("Repositories");
        
        foreach (var u in add)
        {
          var element   = CreateElement("Repository", DocumentElement!.NamespaceURI); 
          element.InnerText = u;
          container.AppendChild(element);
        }
        InvalidateRepositories();
      }
    }

    public void RemoveRepository(string location)
    {
      // Normalized so the comparison lines up with stored entries.
      location = RepositoryUriValidator.NormalizeRepositoryURI(location);

      // Matches the way AddRepository finds an existing entry: normalized, ignoring case.
      var container = GetContainer("Repositories", createif: false);
      var elements  = container?.SelectNodes("m:Repository", NM).OfType<XmlElement>()
                        .Where(e => RepositoryUriValidator.NormalizeRepositoryURI(e.InnerText).Equals(location, StringComparison.InvariantCultureIgnoreCase)).ToList();

      // Removes every matching element; nothing happens when the container or a match is missing,
      // and an emptied container is kept.
      if (elements != null && elements.Any())
      {
        elements.ForEach(e => container!.RemoveChild(e));
        InvalidateRepositories();
      }
    }

    public void ClearKeywords()
    {
      // Removes the whole Keywords element, anchors included.
      RemoveContainer("Keywords");
      InvalidateKeywords(); 
    }

    public void AddParticipant(SharingParticipant sp)
    {
      // Finds or creates the participant's element; an invalid user name throws from Check.
      var element = GetParticipant(sp);

      // Overwrites Role, so re-adding an existing participant updates its role.
      element.SetAttribute("Role", sp.Role.ToString() );
      _participants = new (() => ReadParticipants($"m:Participants").ToArray());
    }

    public void AddParticipants(SharingGroup sgroup)
    {
      foreach (var sp in sgroup.Participants)
      {
        AddParticipant(sp);
      }
    }

    /// <summary>
    /// Returns true only when an element was removed; only the first match goes.
    /// </summary>
    public bool RemoveParticipant(string username)
    {
      var isRemoved = false;
      var container = GetContainer("Participants", createif: false);

      if (container != null)
      {
        var query   = GetParticipantQuery(username);

        if (container.SelectSingleNode(query, NM) is XmlElement element)
        {
          // The participants cache is reset so Participants no longer returns the removed entry.
          container.RemoveChild(element);
          _participants = new (() => ReadParticipants($"m:Participants").ToArray());
          isRemoved = true;
        }
      }
      return isRemoved;
    }

    public void SetServices(IEnumerable<ServiceDescriptor>? services)
    {
      // Services are appended to any existing ones, and the services cache is reset so Services
      // reflects them.
      if (services != null && services.Any())
      {
        var container = GetContainer("Services");
      
        foreach (var sd in services)
        {           
          var element = CreateElement("Service", DocumentElement!.NamespaceURI);

          element.SetAttribute("Kind", sd.ServiceKind);
          // Location is written only when non-empty, matching its optional read.
          if (!string.IsNullOrEmpty(sd.Location)) element.SetAttribute("Location", sd.Location);
          container.AppendChild(element);
        }
        _services = new (() => ReadServiceDescriptors("m:Services/m:Service").ToArray());
      }
    }

    public void SetPublisherInfo(PublisherInfo info)
    {
      // Reuses an existing PublisherInfo element, so only its attributes are updated.
      var container = GetContainer("PublisherInfo");

      container.WriteAttributeString("PublisherName", info.PublisherName, false);
      container.WriteAttributeDateTime("PublicationTime", info.PublicationTime);
      container.WriteAttributeInt32("Version", info.Version);
      // Resets the cache so PublisherInfo re-reads the written attributes.
      _publisherinfo = new (() => ReadPublisherInfo("m:PublisherInfo"));
    }

    // Manifest helpers 

    private XmlElement CreateElementLocal(string localname)
    {
      // New elements take the root's namespace so "m:" queries find them.
      return CreateElement(localname, DocumentElement!.NamespaceURI);
    }

    private void SetAttributeKey(XmlElement pe, string aname, byte[] value)
    {
      // Written as Base32 text, which is what ReadAttributeBinary32 expects when reading it back.
      pe.SetAttribute(aname, Common.Base32Encoding.GetString(value));
    }

    /// <summary>
    /// Finds the first direct child of the root with this local name; when missing and createif is
    /// set, a new one is appended at the end of the root, otherwise null is returned despite the
    /// type.
    /// </summary>
    private XmlElement GetContainer(string localname, bool createif = true)
    {
      var container = DocumentElement!.SelectSingleNode("m:" + localname, NM) as XmlElement;

      if (container == null && createif)
      {
        container = CreateElement(localname, DocumentElement.NamespaceURI);
        DocumentElement.AppendChild( container );
      }

      return container!;
    }

    private XmlElement GetParticipant(SharingParticipant sp, bool createif = true)
    {
      string username = sp.UserName;
      // Throws an ApplicationException for a name UserNameValidator rejects.
      Check(UserNameValidator.IsValidUserName(username), "E4523-21: participant username missing or malformed.");

      // The Participants container is created even when createif is false.
      var container = GetContainer("Participants", true)!;
      var query     = GetParticipantQuery(username);
      var element   = container.SelectSingleNode(query, NM) as XmlElement;

      if (element == null && createif)
      {
        // A new participant starts with the given user name and role.
        element = CreateElement("Participant", DocumentElement!.NamespaceURI);
        element.SetAttribute("UserName", username);
        element.SetAttribute("Role", sp.Role.ToString() );
        container.AppendChild( element );
      }

      return element!;
    }

    /// <summary>
    ///   Remove a container.</summary>

    private void RemoveContainer(string localname)
    {
      // Only the first matching element is removed, and caches are reset only when something was
      // removed.
      if (DocumentElement!.SelectSingleNode("m:" + localname, NM) is XmlNode node)
      {
        DocumentElement!.RemoveChild(node);
        Invalidate();
      }
    }

    /// <summary>
    /// One element per permission, named by the permission and holding the space-separated UPNs,
    /// which is the layout ReadAclFromElement splits apart; elements are created as the result is
    /// enumerated.
    /// </summary>
    private IEnumerable<XmlElement> WriteAclToElements(PublicationACL acl)
    {
      return acl.Entries.GroupBy(e => e.Permission).Select(e =>
      {
        var element = CreateElement(e.Key.ToString(), DocumentElement!.NamespaceURI);
        element.InnerText = e.Select(u => u.UPN).ToSeparatorList(" ");
        return element;
      });
    }
    
    /// <summary>
    ///   Normalize text content in manifests.
    /// </summary>
    /// <param name="argument">The argument to normalize.</param>
    /// <param name="optional">Return null rather than raising an exception when argument is null.</param>

    private string? NormalizeText(string? argument, bool optional = false)
    {
      string? value;

      // With optional set, null passes through as null; otherwise it throws.
      if (argument == null)
      {
        if (optional)
        {
          value = null;
        }
        else
        {
          throw new ArgumentNullException(nameof(argument));
        }
      }
      else
      {
        // normalize whitespace 
        
        value = argument.Trim().Normalize();
        // Trimmed, Normalize uses Unicode form C, and runs of whitespace collapse, so "  a \t\n b
        // " becomes "a b".
        value = new Regex(@"\s+").Replace(value, (m) => " ");
      }

      return value;
    }

    /// <summary>
    ///   Extract the anchors of a keywords element; keyword texts are hashed after normalizing their whitespace.</summary>
    
    private IEnumerable<byte[]> ExtractAnchors(XmlElement element)
    {
      // Only elements and text nodes contribute; comments and whitespace-only nodes fall to no
      // case and are skipped.
      foreach (XmlNode e in element.ChildNodes)
      {
        switch (e.NodeType)
        {
        // The local name is matched without checking the namespace.
        case XmlNodeType.Element: switch ((e as XmlElement)!.LocalName)
          {
          case "Anchor" : yield return Common.Base32Encoding.GetBytes(e.InnerText);break;
          // Whitespace is normalized before hashing, so texts that differ only in spacing produce
          // the same anchor.
          case "Text"   : yield return NormalizeText(e.InnerText)!.ToSHA256();break;
          default       : throw new ArgumentException("E4506-10: keyword element " + e.LocalName.CQuote() + " was not supported.");
          }
          break;
        case XmlNodeType.Text: 
          yield return NormalizeText(e.Value)!.ToSHA256();
          break;
        }
      }
    }

    /// <summary>
    /// Shared by GetParticipant and RemoveParticipant so both locate a participant by the same
    /// UserName match.
    /// </summary>
    private string GetParticipantQuery(string username)
    {
      return "m:Participant[@UserName=" + username.Quote() + "]";
    }
  }
}
