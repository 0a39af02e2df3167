/*
 * Assembles a publication's change set: a manifest.xml generated from the template plus content
 * files. Added elements are deduplicated by name, and any element named manifest.xml is dropped
 * silently so the generated manifest cannot be shadowed. Result is computed once, lazily, by
 * validating and saving the template and storing the manifest and the contents as persisted
 * streams. InvalidateResult runs only in the constructor, so content added after the first Result
 * read does not appear in it.
 */
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Streams;
using Common;
using Change = DORLERIA.Changes.Change;

namespace DORLERIA.Publications;

public class PublicationChangeSetBuilder
{
    private readonly List<Change> _contents;
    private readonly HashSet<string> _filenames;
    private readonly IPublicationManifest _template;

    /// <summary>
    /// The Lazy caches its first outcome, including an exception, which is thrown again on every
    /// later Result read.
    /// </summary>
    private Lazy<ChangeSet?> _result;

    public PublicationChangeSetBuilder(IPublicationManifest argument)
    {
        _template = argument ?? throw new ArgumentNullException(nameof(argument));
        _contents = [];
        _filenames = [];
        InvalidateResult();
    }

    public ChangeSet? Result => _result.Value;

    protected IPublicationManifest Template => _template;

    protected bool ShowWarnings => false;

    protected bool Verbose => false;

    public override string ToString()
    {
        return GetType().Name;
    }

    protected void Trace(bool condition, string message, params object?[] data)
    {
        if (condition)
        {
            Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }
    }

    protected void Warning(bool condition, string message, params object?[] data)
    {
        if (condition)
        {
            Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }
    }

    private void InvalidateResult()
    {
        _result = new Lazy<ChangeSet?>(ValidateResult);
    }

    /// <summary>
    /// The manifest is written first and the contents are appended after it. ReplaceElement keeps a
    /// single manifest.xml.
    /// </summary>
    private ChangeSet ValidateResult()
    {
        var result = ChangeSetFactory.CreateChangeSet();
        using (var manifestfile = new DORLERIAStream())
        {
            WriteManifestXML(manifestfile);
            WriteFile(result, "manifest.xml", manifestfile);
        }

        result = result.WithElements(_contents);

        return result;
    }

    /// <summary>
    /// Returns true only when the element was added. A duplicate name logs a warning, and
    /// "manifest.xml" is ignored without one.
    /// </summary>
    private bool AddContent(Change c)
    {
        var rval = false;
        if (c.Name != "manifest.xml")
        {
            if (_filenames.Add(c.Name))
            {
                _contents.Add(c);
                rval = true;
            }
            else
            {
                Warning(true, "W4964-13: element " + c.Name + " already exist, ignored.");
            }
        }

        return rval;
    }

    /// <summary>
    /// The source is copied from its current position into a new persisted stream whose locator
    /// becomes the file content. The caller keeps ownership of the source stream.
    /// </summary>
    public PublicationChangeSetBuilder WithContent(string filename, Stream content)
    {
        IStreamContent persistedfilecontent;
        using (var filecontent = new DORLERIAStream())
        {
            content.CopyTo(filecontent);
            persistedfilecontent = new DORLERIA4260Content(null, filecontent.PersistedLocator!);
            AddContent(ChangeSetFactory.File(filename, persistedfilecontent));
        }

        return this;
    }

    public PublicationChangeSetBuilder WithContent(string filename, byte[] content)
    {
        using (var stream = new MemoryStream(content))
        {
            WithContent(filename, stream);
        }

        return this;
    }

    public PublicationChangeSetBuilder WithContent(Change change)
    {
        AddContent(change);
        return this;
    }

    public PublicationChangeSetBuilder WithElementsOf(ChangeSet cset)
    {
        foreach (var element in cset.Elements)
        {
            AddContent(element);
        }

        return this;
    }

    /// <summary>
    /// Replacing rather than adding means an existing element with the same name is overwritten
    /// instead of duplicated.
    /// </summary>
    private void WriteFile(ChangeSet cset, string filename, DORLERIAStream content)
    {
        IStreamContent persistedcontent;
        var manifestLocator = content.PersistedLocator;
        persistedcontent = new DORLERIA4260Content(null, manifestLocator!);
        cset.ReplaceElement(ChangeSetFactory.File(filename, persistedcontent));
    }

    private void WriteManifestXML(Stream stream)
    {
        var template = Template;
        // Schema validation runs before saving, so an invalid template makes Result throw.
        template.ValidateSchema();

        Stream xmlstream;
        using (xmlstream = new MemoryStream())
        {
            template.Save(xmlstream);
            xmlstream.Position = 0;
            Trace(Verbose, "M4382-16: generated 'manifest.xml' [" + template.Template + "] " + xmlstream.Length + " bytes:", new StreamReader(xmlstream).ReadToEnd());
            // The trace argument is evaluated even when tracing is off, and ReadToEnd moves the
            // position to the end. Rewinding again is needed before the copy.
            xmlstream.Position = 0;
            xmlstream.CopyTo(stream);
        }
    }
}
