/*
 * Assembles a publication manifest and the file set that goes with it, from values given through
 * properties and fluent With* calls. Most derived values (working context, include files,
 * template, manifest to publish, change set, repositories, services) are held in Lazy fields. The
 * Invalidate* methods replace these fields, so a change discards cached results and they are
 * rebuilt on the next read. The template is read from an existing manifest file through the
 * working projector, or created for Kind. It is then filled with shared properties and with
 * properties specific to its kind. Save writes the template and include files into the working
 * directory, keeping files already there that the new set does not replace.
 */
using DORLERIA.Changes;
using DORLERIA.Configuration;
using DORLERIA.Content;
using DORLERIA.Converters;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Manifest.Builder;
using DORLERIA.Manifest.Inspection;
using DORLERIA.Namespaces;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Shell;
using DORLERIA.Validation;
using Common;
using Common.Collections;
using Presentation.PHTML;
using Security.Context;
using System.Security.Cryptography;

namespace DORLERIA.Shell;

/// <summary>
/// Implementing IPublicationSource lets the publication service read the template's ACL and
/// anchors. It also lets that service write publication results back into the cached template.
/// </summary>
public class DORLERIAManifestBuilder : IPublicationSource
{
	/// <summary>
	/// Keywords supplied by callers; PopulateKeywords appends them after the implicit keywords it
	/// derives.
	/// </summary>
	private readonly ManifestKeywordList _keywords = new();

	/// <summary>
	/// Kept in insertion order; ValidatePublishers hands this set out directly.
	/// </summary>
	private readonly OrderedSet<IRepositoryLocator> _givenpublishers = [];

	public DORLERIAManifestBuilder()
	{
		// Anchors are byte arrays, so the comparer makes the set deduplicate by content rather
		// than by reference.
		_anchors = new(new ByteArrayComparer());
		_givenrepositories = [];
		_overlays = [];
		_properties = [];
		_givenservices = [];
		_includechangesets = [];
		// Creates every Lazy field; without this call they stay null and the first property read
		// would fail.
		Invalidate();
	}

	public ISecurityContext Author
	{
		get => _givenauthor;
		// Author feeds the Author property, the user-manifest keywords and the user-manifest
		// certificate overlays, so the template is rebuilt.
		set
		{
			_givenauthor = value;
			InvalidateTemplate();
		}
	}

	/// <summary>
	/// WasManifestLoaded becomes true only once the template has been built from an existing file,
	/// and each template invalidation resets it.
	/// </summary>
	public bool CanManifestBeSaved => WasManifestLoaded || Projector != null;
	public ChangeSet ChangeSet => _changeset.Value;

	public ICollectionManager? Collections { get; private set; }
	/// <summary>
	/// Reading this builds the template if it is not cached yet.
	/// </summary>
	public string? CollectionTemplate => Template.GetPropertyText("CollectionTemplate");
	public string? CollectionURI { get; private set; }
	public string ContentType => _contenttype.Value;
	public string? Description
	{
		get => _description;
		set
		{
			_description = value;
			InvalidateTemplate();
		}
	}

	public string? DisplayName
	{
		get => _displayname;
		set
		{
			_displayname = value;
			InvalidateTemplate();
		}
	}

	public bool EnableComments { get; set; }
	public IncludeFiles IncludeFiles => _includefiles.Value;
	public bool IsPublicationRequired => GetIsPublicationRequired();
	public IEnumerable<string> Keywords => _keywords.Keywords;

	public ManifestKind Kind
	{
		get => _manifestkind;
		set
		{
			_manifestkind = value;
			InvalidateTemplate();
		}
	}

	public IFileSystemProjector? LocalFileSystem { get; set; }

	public string? LogoURI
	{
		// Returns the include-file name that ValidateIncludeFile assigned, not the URI given. The
		// first read also registers that URI in IncludeFiles.
		get => _logouri.Value;
		set
		{
			_givenlogouri = value;
			InvalidateTemplate();
		}
	}

	public string? MainContentURI => _maincontenturi.Value;
	public string? MessageIntent { get; set; }
	public string? ManifestFile { get; set; }
	/// <summary>
	/// ManifestToPublish is a filtered clone without AccessControl and Publications.
	/// ManifestToCapture is the live template that ReportPublication updates and Save writes.
	/// </summary>
	public IPublicationManifest ManifestToPublish => _manifestopublish.Value;
	public IPublicationManifest ManifestToCapture => Template;
	public string? NetworkLocations { get; set; }

	public IFileSystemProjector? Projector
	{
		get => WC.Projector;
		// Changing the projector rebuilds the working context, which also discards the
		// include-file list.
		set => SetProjector(value);
	}

	public bool ParticipantNotificationRequired =>
		ManifestKindClassifier.IsNotificationRequired(Template.Template);

	public DateTime PublicationDate { get; set; }

	public string? PublicationIdentifier
	{
		get => _publicationidentifier;
		set => SetPublicationIdentifier(value);
	}

	/// <summary>
	/// The template's own publication results come first, followed by those passed to
	/// SetPublications.
	/// </summary>
	public IEnumerable<PublicationResult> Publications =>
		Template.Publications.Concat(_existingpublications ?? Array.Empty<PublicationResult>());

	public IEnumerable<PublicationReference>? References { get; set; }
	public IEnumerable<IRepositoryLocator> Repositories => _repositories.Value;
	public IEnumerable<ServiceDescriptor> Services => _services.Value;

	public SharingGroup Sharing
	{
		get => _givenparticipants;
		// The setter does not invalidate, so a new value reaches the manifest only when the
		// template is next rebuilt.
		set => _givenparticipants = value;
	}

	protected IPublicationManifestTemplate Template => _template.Value;
	public bool WasManifestLoaded => _manifestoriginaldigest != null;

	protected WorkingContext WC => _workingcontext.Value;

	public string? WorkingDirectory
	{
		get => GetWorkingDirectory();
		set => SetWorkingDirectory(value);
	}

	public IFileSystemProjector? WorkspaceProjector { get; private set; }

	protected bool ShowValidation => ClassTrace.IsTraceEnabled(typeof(DORLERIAManifestBuilderValidationTraceFlag));
	protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIAManifestBuilder));

	private ISecurityContext? _givenauthor;
	private Lazy<WorkingContext> _workingcontext;
	private Lazy<DORLERIA.Manifest.IPublicationManifestTemplate> _template;
	private Lazy<IPublicationManifest> _manifestopublish;
	private Lazy<ChangeSet> _changeset;
	private Lazy<string?> _contenttype;
	private string? _givenworkingdirectory;
	private IFileSystemProjector? _givenprojector;
	private Lazy<IncludeFiles> _includefiles;
	private readonly Dictionary<string, OverlayFile> _overlays;
	private readonly List<ChangeSet> _includechangesets;
	private readonly Dictionary<string, string> _properties;
	private string? _displayname;
	private string? _description;

	private ManifestKind _manifestkind;
	/// <summary>
	/// SHA-256 of the manifest file as read; non-null means the template came from an existing
	/// file.
	/// </summary>
	private byte[]? _manifestoriginaldigest;
	private readonly HashSet<byte[]> _anchors;
	private readonly HashSet<IRepositoryLocator> _givenrepositories;
	private Lazy<IRepositoryLocator[]> _repositories;
	private Lazy<IRepositoryLocator[]> _publishers;
	private string? _publicationidentifier;
	private Lazy<SharingGroup> _participants;
	private SharingGroup? _givenparticipants;
	private PublicationResult[]? _existingpublications;
	private Lazy<ServiceDescriptor[]> _services;
	private readonly List<ServiceDescriptor> _givenservices;
	private Lazy<string?> _logouri;
	private string? _givenlogouri;
	private Lazy<string?> _maincontenturi;

	private string? _givenmaincontenturi;

	public override string ToString()
	{
		return GetType().Name;
	}

	/// <summary>
	/// Logs only when the condition holds; the header pads the builder's type name to 30 columns.
	/// </summary>
	protected void Trace(bool condition, string message, params object?[] data)
	{
		if (condition)
			Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
	}

	protected void Warning(bool condition, string message, params object?[] data)
	{
		if (condition)
			Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
	}

	public string ToDebugString()
	{
		return Template.ToDebugString() + "\n" + ChangeSet.ToDebugString();
	}

	/// <summary>
	/// Throws ApplicationException with the given message when the condition is false.
	/// </summary>
	private void Check(bool condition, string message)
	{
		if (!condition)
			throw new ApplicationException(message ?? "E4514-18: manifest builder check.");
	}

	private void Invalidate()
	{
		InvalidateWorkingContext();
	}

	/// <summary>
	/// Include files are recreated empty here, while _overlays keeps its entries. Files added
	/// before a projector or working-directory change therefore have to be added again.
	/// </summary>
	private void InvalidateWorkingContext()
	{
		_workingcontext = new(ValidateWorkingContext);
		_includefiles = new(ValidateIncludeFiles);
		InvalidateTemplate();
	}

	private IncludeFiles ValidateIncludeFiles()
	{
		return new() {
			RelativePath = WC.RelativePath,
			WorkingDirectory = WorkingDirectory, 
			Working = Projector,
			Workspace = WorkspaceProjector,
			LocalFileSystem = LocalFileSystem
		};
	}

	/// <summary>
	/// The working context and include files are left intact, so include files survive a template
	/// rebuild. The template and every value derived from it are recreated.
	/// </summary>
	private void InvalidateTemplate()
	{
		_manifestoriginaldigest = null;
		_template = new(ValidateTemplate);
		_manifestopublish = new(ValidateManifestToPublish);
		// These lambdas read the given URIs only when first evaluated, so later calls to
		// WithLogoURI or WithMainContentURI still count if nothing has read the values yet.
		_maincontenturi = new(() => ValidateIncludeFile(_givenmaincontenturi));
		_logouri = new(() => ValidateIncludeFile(_givenlogouri));
		InvalidateRepositories();
		InvalidatePublishers();
		InvalidateParticipants();
		InvalidateContentType();
		InvalidateChangeSet();
		InvalidateServices();
	}

	private void InvalidateServices()
	{
		_services = new(() => ValidateServices().ToArray());
	}

	private void InvalidateChangeSet()
	{
		_changeset = new(ValidateChangeSet);
	}

	private void InvalidateContentType()
	{
		_contenttype = new(ValidateContentType);
	}

	private void InvalidateRepositories()
	{
		_repositories = new(() => ValidateRepositories().ToArray());
	}

	private void InvalidatePublishers()
	{
		_publishers = new(() => ValidatePublishers().ToArray());
	}

	private void InvalidateParticipants()
	{
		_participants = new(ValidateParticipants);
	}

	/// <summary>
	/// Schema validation comes first. CollectContents then runs before the include files are
	/// enumerated, because it may add inline include files and rewritten HTML overlays that must
	/// appear in the result.
	/// </summary>
	private ChangeSet ValidateChangeSet()
	{
		Template.ValidateSchema();

		var builder = new PublicationChangeSetBuilder(ManifestToPublish);
		var contents = CollectContents();

		foreach (var name in contents)
		{
			// Only the file name is compared, so content "docs/a.html" passes if an include file
			// named "a.html" exists.
			var file = Path.GetFileName(name);

			if (!IncludeFiles.Contains(file))
				Warning(true, "E4957-16: content " + file.Quote() + " was not included.");
		}

		// Added change sets are merged in the order WithChangeSet received them, before the
		// include-file contents.
		foreach (var cset in _includechangesets)
		{
			builder = builder.WithElementsOf(cset);
		}

		Trace(ShowValidation, $"M4957-14: collect {IncludeFiles.Count} include files ...");

		foreach (var file in IncludeFiles.Files)
		{
			builder = builder.WithContent(file.Element);
		}

		// A publication frame also takes the whole content of the working projector, so this kind
		// needs a projector.
		if (Kind == ManifestKind.PublicationFrame)
			builder = builder.WithElementsOf(Projector!.IO.Read());

		var result = builder.Result;

		Trace(ShowValidation, $"M4956-03: manifest [{Kind}] change-set:", result.ToDebugString());
		return result;
	}

	private IPublicationManifestTemplate ValidateTemplate()
	{
		var result = CreateTemplate();

		result = PopulateTemplate(result);

		Trace(
			ShowValidation,
			"M4511-11: using manifest template " + result.Template + ":",
			result.ToDebugString(),
			Log.GetStackTrace());

		return result;
	}

	/// <summary>
	/// With a projector given, the working directory must be relative and becomes RelativePath
	/// after PathBuilder normalization. Without a projector, only an absolute file URI is accepted,
	/// and it becomes a LocalFileSystemProjector. With neither, the context is empty and
	/// IsAvailable is false.
	/// </summary>
	private WorkingContext ValidateWorkingContext()
	{
		var result = new WorkingContext();
		Uri? uri;

		if (!string.IsNullOrEmpty(_givenworkingdirectory))
		{
			// An empty or null working directory leaves uri null, which means the projector root
			// with no relative path.
			if (!Uri.TryCreate(_givenworkingdirectory, UriKind.RelativeOrAbsolute, out uri)) 
				throw new ArgumentException("E4510-31: bad working directory.");
		}
		else
		{
			uri = default;
		}

		if (_givenprojector != null)
		{
			result.Projector = _givenprojector;

			if (uri == null)
				result.RelativePath = null;
			else if (!uri.IsAbsoluteUri)
				result.RelativePath = PathBuilder.Parse(uri.ToString()).ToPath();
			else
				throw new ArgumentException("E4510-32: relative URI expected.");
		}
		else if (uri != null)
		{
			if (uri.IsAbsoluteUri)
			{
				if (uri.Scheme == "file")
					result.Projector = new LocalFileSystemProjector(uri.LocalPath);
				else
					throw new ArgumentException("E4506-06: URI scheme " + uri.ToString().Quote() + " was not supported.");
			}
			else
			{
				throw new ArgumentException("E4510-33: relative URI expected.");
			}
		}

		if (result.IsAvailable)
			Trace(ShowValidation, 
				"M4506-05: using projector " + result.GetURI().Quote() + ".");

		return result;
	}

	private string? ValidateContentType()
	{
		var type = PublicationOperations.GetManifestRepositoryContentType(Template.Template);

		Trace(ShowValidation, "M4506-08: using content-type " + type.Quote() + ".");
		return type;
	}

	private IPublicationManifest ValidateManifestToPublish()
	{
		return XmlManifestFactory.Clone(Template, SelectPropertyFilter());
	}

	/// <summary>
	/// Collects repository URIs bound in the template's publications, removes duplicates, and looks
	/// each one up. It then adds the given repositories and removes duplicates again through the
	/// HashSet.
	/// </summary>
	private IEnumerable<IRepositoryLocator> ValidateRepositories()
	{
		var result = Template.Publications
			.SelectMany(p => p.Bindings.Select(b => b.RepositoryURI))
			.Distinct()
			.Select(r => RepositoryManager.Lookup(r)!)
			.ToList();
		result.AddRange(_givenrepositories);

		var uset = result.ToHashSet();

		Trace(ShowValidation, "M4523-07: using repositories: " + uset.Select(r => r.Location).ToSeparatorList());
		return uset;
	}

	public IEnumerable<IRepositoryLocator> ValidatePublishers()
	{
		return _givenpublishers;
	}

	private SharingGroup ValidateParticipants()
	{
		return new SharingGroup()
			.WithGroup(Sharing)
			.WithParticipants(Template.Participants);
	}

	/// <summary>
	/// A later descriptor with the same ServiceKind replaces an earlier one, so each kind appears
	/// once.
	/// </summary>
	private IEnumerable<ServiceDescriptor> ValidateServices()
	{
		Dictionary<string, ServiceDescriptor> result = new();

		foreach (var s in _givenservices)
		{
			result[s.ServiceKind] = s;
		}

		return result.Values;
	}

	/// <summary>
	/// Registering the URI as an include file yields the name used inside the manifest; null input
	/// gives null and adds nothing.
	/// </summary>
	private string? ValidateIncludeFile(string? uri)
	{
		string? name = null;

		if (uri != null)
		{
			name = IncludeFiles.Add(uri, IncludeDisposition.Unspecified).Name;
			Trace(ShowValidation, "M4957-12: using include file " + name.Quote() + " <- " + uri.Quote());
		}

		return name;
	}

	/// <summary>
	/// Overlays are served before any projector, so rewritten HTML and certificate files are read
	/// from memory.
	/// </summary>
	private Stream OpenFile(string path, FileMode mode = FileMode.Open, FileAccess access = FileAccess.Read)
	{
		Trace(Verbose, "R4957-17: open file " + path + " ...");

		Stream result;

		if (_overlays.TryGetValue(path, out var overlay))
		{
			result = overlay.Content;
		}
		else
		{
			var status = TryOpenFile(path);
			var projector = status?.Projector;

			if (projector == null)
				throw new FileNotFoundException("E4514-02: file " + path.Quote() + " was not found.");

			result = projector.OpenFile(status!.RelativePath!, mode, access);
		}

		// Overlay streams are shared and may have been read before, so the position is reset for
		// every caller.
		result.Position = 0;
		return result;
	}

	/// <summary>
	/// Include files count as existing even when no projector holds them, which covers overlays.
	/// Otherwise a path exists only when Stats reports it as a file.
	/// </summary>
	private bool ExistsFile(string path)
	{
		// (1) special case: already included files assumed to exist ...

		if (IncludeFiles.Contains(path)) 
			return true;

		// (2)

		var status = TryOpenFile(path);

		return status?.Change?.Kind == DORLERIA.Changes.Template.file;
	}

	private class OverlayFile
	{
		public Stream Content;

		public OverlayFile(Stream content)
		{
			Content = content;
		}
	}

	/// <summary>
	/// Records which projector a path resolved to, the path relative to that projector, and its
	/// Stats result.
	/// </summary>
	private class FileStatus
	{
		public IFileSystemProjector? Projector;
		public string? RelativePath; // relative to Projector
		public Change? Change;
		public bool FromWorkspace;

		public bool Exists => Change?.IsUserVisible() == true;
	}

	/// <summary>
	/// Local paths inside the working directory resolve through the working projector with
	/// RelativePath prepended. Paths outside it resolve through the workspace projector unchanged,
	/// and non-local URIs throw. With no workspace, only a warning is logged; OpenFile then throws
	/// FileNotFoundException and ExistsFile returns false.
	/// </summary>
	private FileStatus TryOpenFile(string path)
	{
		var result = new FileStatus();
		var uri = new UriDiscriminator(path, WorkingDirectory);

		if (!uri.IsLocal)
			throw new NotImplementedException("R4957-07: argument " + uri.URI.ToString().Quote() + " was not supported.");

		result.FromWorkspace = !uri.InWorkingDirectory;

		if (!result.FromWorkspace)
		{
			if (WC.Projector is var projector && projector != null)
			{
				result.Projector = projector;
				// For example, RelativePath "out" and path "index.html" give "out/index.html".
				result.RelativePath = WC.GetProjectorPath(path);
				result.Change = projector.Stats(result.RelativePath);
			}
		}
		else
		{
			if (WorkspaceProjector is var projector && projector != null)
			{
				result.Projector = projector;
				result.RelativePath = path;
				result.Change = projector.Stats(path);
			}
			else
			{
				Warning(true, "W4545-12: workspace unavailable, path " + path.Quote() + " could not be resolved.");
			}
		}

		return result;
	}

	private string? GetURI(string? path)
	{
		return WC.GetURI(path);
	}

	public DORLERIAManifestBuilder WithCollectionURI(string? colluri)
	{
		CollectionURI = colluri;
		InvalidateTemplate();
		return this;
	}

	/// <summary>
	/// Blank arguments are ignored. Reading IncludeFiles here creates the include list and the
	/// working context if they do not exist yet.
	/// </summary>
	public DORLERIAManifestBuilder WithIncludeFile(
		string? argument,
		IncludeDisposition disposition = IncludeDisposition.Unspecified)
	{
		if (!string.IsNullOrWhiteSpace(argument)) 
			IncludeFiles.Add(argument, disposition);

		return this;
	}

	public DORLERIAManifestBuilder WithIncludeFiles(
		IEnumerable<string>? arguments,
		IncludeDisposition disposition = IncludeDisposition.Unspecified)
	{
		if (arguments != null)
			foreach (var a in arguments)
				WithIncludeFile(a, disposition);

		return this;
	}

	/// <summary>
	/// These change sets are read only when the change set is built, so they must be added before
	/// ChangeSet is first read, unless a later invalidation forces a rebuild.
	/// </summary>
	public DORLERIAManifestBuilder WithChangeSet(ChangeSet? cset)
	{
		if (cset != null)
			_includechangesets.Add(cset);

		return this;
	}

	public DORLERIAManifestBuilder WithLogoURI(string? argument)
	{
		// No invalidation happens here; the logo lambda picks this value up only if it has not
		// been evaluated since the last invalidation.
		_givenlogouri = argument;
		return this;
	}
	
	public DORLERIAManifestBuilder WithMainContentURI(string? argument)
	{
		_givenmaincontenturi = argument;
		return this;
	}

	public DORLERIAManifestBuilder WithOverlayFile(string relativepath, byte[] content)
	{
		// Wraps the bytes in a MemoryStream, which becomes the overlay content.
		return WithOverlayFile(relativepath, new MemoryStream(content));
	}

	public DORLERIAManifestBuilder WithOverlayFile(string relativepath, Stream content)
	{
		// A second overlay for the same path replaces the first in _overlays, and the stream is
		// also registered as an include file.
		_overlays[relativepath] = new OverlayFile(content);
		IncludeFiles.Add(relativepath, content);
		return this;
	}

	public DORLERIAManifestBuilder WithManifestPropertyText(string name, string? value)
	{
		// Blank values remove the name. A name already present makes Dictionary.Add throw, whereas
		// SetPropertyText overwrites it. Nothing is invalidated.
		if (!string.IsNullOrWhiteSpace(value)) 
			_properties.Add(name, value);
		else
			_properties.Remove(name);

		return this;
	}

	public DORLERIAManifestBuilder WithPublisher(IRepositoryLocator? publisher)
	{
		if (publisher != null)
			_givenpublishers.Add(publisher);

		return this;
	}

	public DORLERIAManifestBuilder WithPublishers(IEnumerable<IRepositoryLocator>? publishers)
	{
		if (publishers != null)
			_givenpublishers.AddRange(publishers);

		return this;
	}

	/// <summary>
	/// Null entries are skipped by WithRepository.
	/// </summary>
	public DORLERIAManifestBuilder WithRepositories(IEnumerable<IRepositoryLocator> repositories)
	{
		foreach (var r in repositories) WithRepository(r);
		return this;
	}

	public DORLERIAManifestBuilder WithRepository(IRepositoryLocator? repository)
	{
		if (repository != null)
			_givenrepositories.Add(repository);

		return this;
	}

	public DORLERIAManifestBuilder WithServices(IEnumerable<ServiceDescriptor>? services)
	{
		if (services != null)
			_givenservices.AddRange(services);

		return this;
	}

	public DORLERIAManifestBuilder WithWorkspace(ICollectionManager? manager)
	{
		// A null manager clears the workspace projector but leaves Collections unchanged.
		if (manager != null)
		{
			Collections = manager;
			WorkspaceProjector = new DORLERIAWorkspaceProjector(manager);
		}
		else
		{
			WorkspaceProjector = null;
		}

		return this;
	}

	/// <summary>
	/// Starts from the LogoURI and MainContentURI of the filtered manifest, then widens the set
	/// with every relative file these reach through HTML links.
	/// </summary>
	private HashSet<string> CollectContents()
	{
		var result = new HashSet<string>();
		var manifest = ManifestToPublish;
		_ = manifest.Template;

		var logo = manifest.GetPropertyText("LogoURI");
		if (logo is not null) result.Add(logo);

		var maincontent = manifest.GetPropertyText("MainContentURI");
		if (maincontent is not null) result.Add(maincontent);

		result = PopulateContent(result).ToHashSet();
		return result;
	}

	/// <summary>
	/// Walks resources breadth-first; this is a lazy iterator that runs only when the caller
	/// enumerates it. Relative resources must exist and are registered as inline include files.
	/// HTML files are rewritten, and their relative links are queued once each, because
	/// contents.Add rejects repeats. Absolute URIs only produce a warning and are not yielded. For
	/// example, index.html linking about.html and img/a.png queues both, and about.html is then
	/// scanned in turn.
	/// </summary>
	private IEnumerable<string> PopulateContent(HashSet<string> contents)
	{
		var pending = new Queue<string>(contents);

		while (0 < pending.Count)
		{
			var resource = pending.Dequeue();
			// Lowercasing lets ".HTML" match as well.
			var ext = Path.GetExtension(resource).ToLower();

			if (!Uri.TryCreate(resource, UriKind.RelativeOrAbsolute, out var uri))
				throw new ArgumentException(
					"E4627-03: content argument " + resource.Quote() + " was not an URI.");

			Trace(true, "R4956-10: @PopulateContent " + uri);

			if (!uri.IsAbsoluteUri)
			{
				if (!ExistsFile(resource))
					throw new FileNotFoundException(
						"E4506-08: content file " + resource.Quote() + " was not found in " + WorkingDirectory.Quote() + ".");

				if (ext is ".html" or ".htm") 
					foreach (var also in PopulateContentHtml(resource))
						if (contents.Add(also))
							pending.Enqueue(also);

				if (!IncludeFiles.Contains(resource))
					IncludeFiles.Add(resource, IncludeDisposition.Inline);

				yield return resource;
			}
			else
			{
				Warning(true, "W4627-04: content using absolute " + uri.Scheme.Quote() + " URI allowed:", uri.ToString());
			}
		}
	}

	private IEnumerable<string> PopulateContentHtml(string ruri)
	{
		List<LinkInfo> links;

		// The rewritten copy is stored as an overlay under the same path, so later reads and the
		// change set get the translated links.
		using (Stream input = OpenFile(ruri))
		{
			var output = new MemoryStream();
			links = new PhtmlConverter().TranslateLinks(input, TranslateLink, output);
			output.Position = 0;
			WithOverlayFile(ruri, output);
		}

		// Only relative links are returned, to be walked further.
		return links.Where(e => e.IsRelative).Select(e => e.URI.ToString());
	}

	private string GetFileName(string relativepath)
	{
		return PathBuilder.Parse(relativepath).Last();
	}

	/// <summary>
	/// Relative links are reduced to their last path segment, for example "img/logo.png" becomes
	/// "logo.png". Absolute links are kept unchanged, with a warning.
	/// </summary>
	private string TranslateLink(LinkInfo info)
	{
		string result;
		Uri uri = info.URI;

		if (!uri.IsAbsoluteUri)
		{
			result = GetFileName(uri.ToString());
		}
		else
		{
			Warning(
				true,
				"W4627-12: found absolute URI " + uri.ToString().Quote() + ", allowed.");

			result = uri.ToString();
		}

		return result;
	}

	/// <summary>
	/// An existing manifest file wins over Kind; Kind is used only to create a new template when no
	/// file is found, and Unspecified with no file is an error.
	/// </summary>
	private IPublicationManifestTemplate CreateTemplate()
	{
		var mf = ManifestFile ?? "manifest.xml";
		IPublicationManifestTemplate result;

		if (ExistsFile(mf))
		{
			using (var stream = OpenFile(mf))
			{
				// The digest is taken over the raw file before parsing; the stream is rewound
				// afterwards so parsing starts at the first byte.
				_manifestoriginaldigest = stream.ToSHA256();
				stream.Position = 0;
				result = XmlManifestFactory.Read(stream);
			}

			Trace(
				ShowValidation,
				"M4507-10: using manifest " + _manifestoriginaldigest.To20String() + " from file " + mf.Quote() + ".");
		}
		else if (Kind != ManifestKind.Unspecified)
		{
			result = XmlManifestFactory.Create(Kind);

			Trace(
				ShowValidation,
				"M4507-10: using newly created template [" + result + "].");
		}
		else
		{
			// The error distinguishes a missing publication directory from a missing manifest
			// file.
			if (WC.Projector == null)
				throw new ArgumentException("E4512-01: publication directory was not specified.");
			else
				throw new ArgumentException(
					"E4506-03: manifest not does not exist; file " + mf.Quote() +
					" was not found and no manifest-kind was specified."
				);
		}

		return result;
	}

	/// <summary>
	/// PublicationDate is stamped first for user manifests and messages so that
	/// PopulateTemplateDefault writes it. Kind-specific population follows the defaults. The
	/// identifier is finally copied into the field directly, because going through the setter could
	/// invalidate the template being built.
	/// </summary>
	private IPublicationManifestTemplate PopulateTemplate(IPublicationManifestTemplate result)
	{
		{
			var packagekind = result.Template;

			if (packagekind is
				ManifestKind.UserManifest or
				ManifestKind.Message)
			{
				// The date is stored on the builder itself, so later rebuilds reuse the same
				// value.
				PublicationDate = PublicationDate == default ?
					UniqueTimeSource.GetUniqueTime() :
					PublicationDate;
			}
		}

		result = PopulateTemplateDefault(result);
		{
			var packagekind = result.Template;

			switch (packagekind)
			{
			case ManifestKind.UserManifest:
				result = PopulateUserManifest(result);
				break;
			case ManifestKind.RepositoryManifest:
				result = PopulateRepositoryManifest(result);
				break;
			case ManifestKind.PublicationManifest:
				result = PopulatePublicationManifest(result);
				break;
			case ManifestKind.PrivateFolder:
				result = PopulatePrivateFolder(result);
				break;
			case ManifestKind.ChatConversation:
			case ManifestKind.SharedFolder:
			case ManifestKind.PublicationFrame:
				result = PopulateSharingManifest(result);
				break;
			case ManifestKind.Message:
				result = PopulateMessage(result);
				break;
			case ManifestKind.Posting:
				result = PopulatePublicationIdentifier(result);
				result = PopulateMainContent(result);

				if (Sharing != null)
					result.SetPermissions(Sharing.ToACL());

				break;
			}
		}

		result = PopulateMainContent(result);
		_publicationidentifier = result.PublicationIdentifier;
		return result;
	}

	private IPublicationManifestTemplate PopulateTemplateDefault(IPublicationManifestTemplate result)
	{
		if (DisplayName != null)
			result.SetPropertyText("DisplayName", DisplayName);

		if (Description != null)
			result.SetPropertyText("Description", Description);

		// Reading LogoURI and MainContentURI registers them as include files; the manifest stores
		// their include names.
		result.SetPropertyText("LogoURI", LogoURI);
		result.SetPropertyText("MainContentURI", MainContentURI);

		// keywords
		result = PopulateKeywords(result);

		// optional publication-date for messages, notifications
		if (default(DateTime) != PublicationDate)
			result.SetPropertyText("PublicationDate", PublicationDate.ToString("O"));

		// anchors
		foreach (var anchor in _anchors)
		{
			Trace(Verbose, "M5002-02: including anchor: " + anchor.To20String());
			result.AddAnchor(anchor);
		}

		// properties
		foreach (var kvp in _properties)
		{
			result.SetPropertyText(kvp.Key, kvp.Value, false);
		}

		// repositories
		if (_givenrepositories.Count > 0)
			result.AddRepositories(_givenrepositories.Select(e => e.Location));

		// Evaluates the publishers Lazy, which returns the given publisher set.
		result.SetPublishers(_publishers.Value.Select(r => r.Location));

		if (EnableComments)
			result.SetPropertyText("EnableComments", "true", false);

		// given services
		result.SetServices(Services);

		// assume author is manifest file creator
		if (Author != null)
		{
			// User and repository manifests carry no Author property; every other kind records the
			// author's user name.
			switch (result.Template)
			{
			case ManifestKind.UserManifest:
			case ManifestKind.RepositoryManifest:
				// assume given to be author
				break;
			default:
				result.SetPropertyText("Author", Author.UserName);
				break;
			}
		}

		if (References != null)
			foreach (var reference in References)
				result.AddReference(reference);

		return result;
	}

	/// <summary>
	/// Existing keywords are cleared first. The publication identifier (the builder's, otherwise
	/// the template's) is added as an implicit case-sensitive keyword. User manifests also get
	/// keywords derived from Author. Caller keywords come last.
	/// </summary>
	private IPublicationManifestTemplate PopulateKeywords(IPublicationManifestTemplate result)
	{
		result.ClearKeywords();

		var kwl = new List<ManifestKeyword>();

		if ((PublicationIdentifier ?? result.PublicationIdentifier) is { } pid)
		{
			kwl.Add(new()
			{
				Text = pid,
				IsImplicit = true,
				IsCaseSensitive = true
			});
		}

		if (result.Template == ManifestKind.UserManifest)
		{
			kwl.AddRange(PublicationOperations
				.GetUserManifestKeywords(Author)
				.Select(k => new ManifestKeyword {
					Text = k,
					IsImplicit = true,
					IsCaseSensitive = true }));
		}

		result.AddKeywords(kwl.Concat(_keywords));
		return result;
	}

	/// <summary>
	/// For kinds other than user manifests, index.html becomes the main content when no
	/// MainContentURI is set, it is not yet included, and it exists.
	/// </summary>
	private IPublicationManifestTemplate PopulateMainContent(IPublicationManifestTemplate result)
	{
		// note: try automatically setting main-content when manifest denotes a publication

		if (IsAutoContentEnabled(result) && result.GetPropertyText("MainContentURI") == null &&
			!IncludeFiles.Contains("index.html") &&
			ExistsFile("index.html"))
		{
			IncludeFiles.Add("index.html", IncludeDisposition.MainContent);
			result.SetPropertyText("MainContentURI", "index.html");
		}

		return result;
	}

	private bool IsAutoContentEnabled(IPublicationManifestTemplate argument)
	{
		bool result;

		if (argument.Template == ManifestKind.UserManifest)
			result = false;
		else
			result = true;

		return result;
	}

	private IPublicationManifestTemplate PopulateUserManifest(IPublicationManifestTemplate result)
	{
		// Check throws if Author is null, so the dereferences below rely on it.
		Check(Author != null, "E5153-02: author required.");

		// this permits the user to self-discover their user-name
		// by discovering any of their publications
		result.SetPropertyText("UPN", Author.UserName);
		result.SetPermission("anonymous", PublicationPermission.read);
		result.SetPermission("public", PublicationPermission.read);

		// chain certificate; certificate itself is fully contained
		// in given certificate list.

		if (!Author.IsSelfSigned)
		{
			WithOverlayFile(
				DORLERIAConfiguration.ManifestCertificateChainFileName,
				Author.GetEncodedPkcs7());
		}
		else if (!_overlays.ContainsKey(DORLERIAConfiguration.ManifestCertificateFileName))
		{
			WithOverlayFile(
				DORLERIAConfiguration.ManifestCertificateFileName,
				Author.GetEncodedCertificate());
		}

		return result;
	}

	private IPublicationManifestTemplate PopulateRepositoryManifest(
		IPublicationManifestTemplate result)
	{
		// The location comes from the given repositories through TheOneAndOnly.
		string location = _givenrepositories.TheOneAndOnly().Location;

		// Owner and Location are written only when the loaded manifest lacks them.
		if (result.GetPropertyText("Owner") == null)
			result.SetPropertyText("Owner", Author!.UserName);

		if (result.GetPropertyText("Location") == null)
			result.SetPropertyText("Location", location);

		result.SetKeywords(new[] { location });

		// add host name as keyword	

		var host = UriDiscriminator.GetHostName(location);

		if (host != null)
			result.SetKeywords(new[] { "quasadex:repository:Host:" + host });

		result.SetPermission("anonymous", PublicationPermission.read);
		result.SetPermission("public", PublicationPermission.read);

		if (NetworkLocations != null)
			result.SetPropertyText("NetworkLocations", NetworkLocations);

		return result;
	}

	private IPublicationManifestTemplate PopulatePublicationManifest(
		IPublicationManifestTemplate result)
	{
		return PopulatePublicationIdentifier(result);
	}

	private IPublicationManifestTemplate PopulatePrivateFolder(
		IPublicationManifestTemplate result)
	{
		if (CollectionURI != null)
		{
			result.SetPropertyText(
				"CollectionURI",
				CollectionURI);
		}

		return result;
	}

	private IPublicationManifestTemplate PopulateParticipants(
		IPublicationManifestTemplate result)
	{
		// Without a sharing group, only a warning is logged and no permissions or participants are
		// added.
		if (_givenparticipants is { } sharing)
		{
			result.SetPermissions(sharing.ToACL());
			result.AddParticipants(sharing);
		}
		else
		{
			Warning(true, "W4627-10: sharing-group was not specified.");
		}

		return result;
	}

	private IPublicationManifestTemplate PopulateSharingManifest(
		IPublicationManifestTemplate result)
	{
		// An identifier must exist before the anchor below is derived from it.
		result = PopulatePublicationIdentifier(result);

		result.SetPropertyText(
			"CollectionURI",
			CollectionURI,
			true);

		// The anchor is the SHA-256 of the identifier text.
		result.AddAnchor(
			result
			.GetPropertyText("PublicationIdentifier")
			.ToSHA256());

		result = PopulateParticipants(result);

		return result;
	}

	private string? CreatePublicationIdentifier(ManifestKind template)
	{
		string? result;

		// A user manifest is identified by its author's user name; other kinds get an identifier
		// generated for their kind.
		if (template == ManifestKind.UserManifest)
			result = Author!.UserName;
		else
			result = PublicationOperations.CreatePublicationIdentifier(template);

		Trace(
			true,
			"M5160-01: publication identifier " + result.Quote() + " assigned.");

		return result;
	}

	/// <summary>
	/// A template without an identifier receives the builder's identifier or a new one. A template
	/// whose identifier differs from a given builder identifier receives the builder's. Otherwise
	/// it keeps its own. For example, template "a" and builder "b" give "b". The chosen value is
	/// stored back so later rebuilds reuse it.
	/// </summary>
	private IPublicationManifestTemplate PopulatePublicationIdentifier(
		IPublicationManifestTemplate result
	)
	{
		string? pid = null;

		if (result.PublicationIdentifier == null)
		{
			pid = PublicationIdentifier ?? CreatePublicationIdentifier(result.Template);
		}
		else if (PublicationIdentifier != null &&
			result.PublicationIdentifier != PublicationIdentifier)
		{
			pid = PublicationIdentifier;
		}

		if (pid != null)
		{
			result.SetPropertyText("PublicationIdentifier", pid);
			PublicationIdentifier = pid;
		}

		return result;
	}

	/// <summary>
	/// Built-in group names only produce a warning; the group is returned unchanged.
	/// </summary>
	private SharingGroup ValidateSharingGroup(SharingGroup argument)
	{
		if (argument.Participants.Any(p => UserNameValidator.IsBuiltInGroupName(p.UserName))) 
			Warning(true, "E4963-02: sharing group contain built-in groups.");

		return argument;
	}

	private IPublicationManifestTemplate PopulateMessageAttachments(
		IPublicationManifestTemplate result)
	{
		// Each include file becomes an Attachment reference, using its include name as the
		// identifier.
		foreach (var file in IncludeFiles.Files)
		{
			result.AddReference(new PublicationReference {
				Relation = "Attachment",
				PublicationIdentifier = file.Name
			});
		}

		return result;
	}

	private IPublicationManifestTemplate PopulateMessage(
		IPublicationManifestTemplate result
	)
	{
		var keywordlist = new OrderedSet<string>();

		// (1) validate sharing group, as given ...
		if (_givenparticipants != null)
			ValidateSharingGroup(_givenparticipants);

		// (2)
		result = PopulatePublicationIdentifier(result);

		if (CollectionURI != null)
			result.SetPropertyText("CollectionURI", CollectionURI);

		// note: intents enumerated in manifest schema ...
		if (MessageIntent != null)
			result.SetPropertyText("MessageIntent", MessageIntent);

		// (3)
		result = PopulateParticipants(result);

		// (4)
		result = PopulateMessageAttachments(result);

		Trace(
			Verbose,
			"U4511-12: message publish using keywords " +
			keywordlist.Select(k => k.Quote()).ToSeparatorList(), result.ToDebugString());

		return result;
	}

	PublicationACL IPublicationSource.AccessControl => Template.AccessControl;
	IEnumerable<byte[]> IPublicationSource.Anchors => Template.Anchors;

	bool IPublicationSource.HasCollectionSecurity =>
		ManifestKindClassifier.HasCollectionSecurity(Template.Template);

	public void SetPublications(IEnumerable<PublicationResult> existing)
	{
		// The sequence is copied with ToArray, so later changes to the source are not seen.
		_existingpublications = existing.ToArray();
	}

	public IEnumerable<PublicationResult> GetNotifications(SharingParticipant sp)
	{
		return Template.GetNotifications(sp);
	}

	// note: allows PublicationService to update template with publication results
	void IPublicationSource.ReportPublication(
		PublicationResultCollection result, SharingParticipant? sp)
	{
		// Results go into the cached template; any later invalidation discards them together with
		// the template.
		Template.SetPublications(result.Results, sp);
	}

	public void SetPropertyText(string propname, string? textvalue)
	{
		// Unlike WithManifestPropertyText, this overwrites, and it invalidates the template.
		if (!string.IsNullOrWhiteSpace(textvalue))
			_properties[propname] = textvalue;
		else
			_properties.Remove(propname);

		InvalidateTemplate();
	}

	/// <summary>
	/// The template is invalidated only when replace cleared the list or at least one keyword was
	/// new. Re-adding existing keywords therefore keeps the cached template.
	/// </summary>
	public void AddKeywords(IEnumerable<ManifestKeyword>? keywords, bool replace = false)
	{
		bool found = false;

		if (replace)
		{
			_keywords.Clear();
			found = true;
		}

		if (keywords != null && keywords.Any())
			foreach (var k in keywords)
				if (_keywords.Add(k))
					found = true;

		if (found)
			InvalidateTemplate();
	}

	public void AddKeywords(IEnumerable<string>? kwlist, bool replace = false)
	{
		if (kwlist != null)
			AddKeywords(kwlist.Select(k => new ManifestKeyword { Text = k }), replace);
	}

	public void SetKeywords(IEnumerable<string> slist)
	{
		_keywords.Clear();
		AddKeywords(slist.Select(s => new ManifestKeyword { Text = s }), false);
	}

	public void SetKeyword(string keyword)
	{
		if (!string.IsNullOrWhiteSpace(keyword))
			SetKeywords(new[] { keyword });
	}

	public void SetKeyword(byte[] anchor)
	{
		// Anchors are deduplicated by content and added to the template in
		// PopulateTemplateDefault.
		_anchors.Add(anchor);
		InvalidateTemplate();
	}

	public void Validate()
	{
		Template.ValidateSchema();

		// The verbose log also reads ChangeSet, which may build it and trigger content collection.
		if (Verbose)
			Log.CreateDebug()
				.WithHeader(
					"M4506-11: DORLERIA manifest " +
					Template.Template + " " +
					Template.PublicationIdentifier.Quote() + " validated:")
				.WithData(Template.ToDebugString())
				.WithData(ChangeSet.ToDebugString())
				.WithFormattedData(Template.Anchors)
				.Submit();
	}

	/// <summary>
	/// Requires a working projector; it returns true or throws.
	/// </summary>
	public bool Save()
	{
		bool result = false;

		if (WC.Projector == null)
			throw new InvalidOperationException("E4514-03: working context unavailable.");

		{
			ChangeSet preserved;
			ChangeSet future = BuildFutureChangeSet();

			// (1) preserve existing files in the target location
			// that are not part of this publication, e.g., "publications.xml"

			preserved = Projector.IO.Read(new ReadOptions(WC.RelativePath));

			// (2) compute the difference

			var delta = new NamespaceComparer().Difference(preserved, future);

			// remove deleted elements (i.e., things not in future).

			delta = delta.Filter(f => f.Change.Kind != DORLERIA.Changes.Template.delete, false);

			// (3) apply delta to working projection

			delta = delta.PrependPath(PathBuilder.Parse(WC.RelativePath), DORLERIA.Changes.Template.invalid);
			// Deletions are filtered out of the delta above, so files in the target that the new
			// set does not list stay in place. Paths are prefixed with RelativePath so they land
			// in the working directory.
			delta = Projector.IO.Write(delta);

			Trace(Verbose, "M4966-11: manifest delta applied:", delta.ToDebugString());
			result = true;
		}

		return result;
	}

	private Func<string, bool> SelectPropertyFilter()
	{
		_ = Template.Template;

		return DefaultPropertyFilter;
	}

	/// <summary>
	/// AccessControl and Publications are left out of the published clone; every other property is
	/// kept.
	/// </summary>
	private bool DefaultPropertyFilter(string argument)
	{
		bool result;

		if (argument == "AccessControl" ||
			argument == "Publications")
		{
			result = false;
		}
		else
		{
			result = true;
		}

		return result;
	}

	/// <summary>
	/// Uses 16 random bytes, that is 128 bits, encoded as base32 after a fixed prefix.
	/// </summary>
	private static string GeneratePublicationIdentifier()
	{
		byte[] bytes = new byte[16];
		RandomNumberGenerator.Create().GetBytes(bytes);
		return "quasadex:publication:" + bytes.ToBase32();
	}

	private string? GetWorkingDirectory()
	{
		return WC.GetURI();
	}

	private void SetProjector(IFileSystemProjector? value)
	{
		_givenprojector = value;
		Invalidate();
	}

	private void SetWorkingDirectory(string? value)
	{
		_givenworkingdirectory = value;
		Invalidate();
	}

	private bool GetIsPublicationRequired()
	{
		// Every kind except a private folder needs publication.
		return Template.Template != ManifestKind.PrivateFolder;
	}

	private ChangeSet BuildFutureChangeSet()
	{
		// note: build a loose changeset w/ new file-contents (content-digests)

		var future = ChangeSetFactory.CreateChangeSet();

		// (1) the new manifest

		MemoryStream output = new MemoryStream();
		
		// The live template is saved here, including the properties that ManifestToPublish filters
		// out.
		ManifestToCapture.Save(output);
		output.Position = 0;

		future.AddElement(ChangeSetFactory.File(
			"manifest.xml", 
			new AdHocStreamContent(output, owner: false)));

		// (2) new include files (but not from underlying working directory)

		foreach (var f in IncludeFiles.Files)
			switch (f)
			{
			// Files from the working projector already sit in the target directory, so they are
			// not copied again.
			case ProjectorIncludeFile p when p.Projector == Projector:
				// underlying working directory?
				continue;
			case ProjectorIncludeFile p:
			{
				// assume from non-working directory
				var element = p.Element;

				// Files from other projectors must be user-visible; otherwise the save fails.
				if (element.IsUserVisible())
					future.AddElement(element);
				else
					throw new FileNotFoundException(
						"E4966-10: projector include " + p.URI.Quote() +
						" was not found.");

				break;
			}
			case StaticIncludeFile s:
				future.AddElement(s.Element);
				break;
			}

		return future;
	}

	private void SetPublicationIdentifier(string? value)
	{
		// Null clears the identifier; a non-null value must pass the format check.
		if (value != null && !PublicationOperations.IsValidPublicationIdentifier(value))
			throw new ArgumentException("E5105-01: malformed publication-identifier.");

		// Invalidation happens only on an actual change, so assigning the same identifier keeps
		// the cached template.
		if (_publicationidentifier != value)
		{
			_publicationidentifier = value;
			InvalidateTemplate();
		}
	}

	protected class WorkingContext
	{
		public IFileSystemProjector? Projector;
		public string? RelativePath;

		public bool IsAvailable => Projector != null;

		public string? GetProjectorPath(string filename)
		{
			if (RelativePath == null)
				return filename;
			return RelativePath + "/" + filename;
		}

		/// <summary>
		/// Joins the projector URI, RelativePath and filename with "/", skipping the parts that are
		/// null; it returns null without a projector.
		/// </summary>
		public string? GetURI(string? filename = null)
		{
			string? result;

			if (IsAvailable)
			{
				result = Projector!.URI;

				if (RelativePath != null)
					result += "/" + RelativePath;

				if (filename != null)
					result = result + "/" + filename;
			}
			else
				result = null;

			return result;
		}
	}
}
