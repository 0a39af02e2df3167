/*
 * Base for validators that check an incoming manifest entry and capture its manifest into the
 * collection store, under a path each subclass chooses. Capture reads any manifest already stored
 * at that path and clones the incoming one. It carries over the stored publications and publisher
 * info and raises the version. It then writes the entry's elements back with the new manifest.xml
 * in place and prepares a reduced copy as ManifestToPublish. ReportPublications later rewrites the
 * same manifest.xml with results, so it depends on Capture having set CapturePath and
 * ManifestToCapture first. Collections and PublisherActor must be set before either call.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Common;
using Security.Context;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Streams;
using DORLERIA.Extensions;
using DRATAVEL.Diagnostics;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Security;
namespace DRATAVEL.Publisher.Abstract;
abstract class ManifestValidator
{
	public abstract string ContentType { get; }

	public ICollectionManager Collections { get; set; }
	public ISecurityContext PublisherActor { get; set; }
	public IPublicationManifestTemplate? ExistingManifest { get; protected set; } = null;
	public IPublicationManifestTemplate ManifestToCapture { get; protected set; }
	public IPublicationManifestTemplate ManifestToPublish { get; protected set; }
	public string[] CapturePath { get; protected set; }
	public IFunctionCallContext? FCC { get; set; }

	protected abstract string[] GetCapturePath(IManifestEntry entry);

	protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(CUBEPublisherValidatorTraceFlag));

	public override string ToString()
			=> GetType().Name;

	/// <summary>
	/// Throws ApplicationException when expression is false; if no message is given, the default
	/// one names the validator type through ToString.
	/// </summary>
	protected void Check(bool expression, string? message = null)
	{
		if (!expression)
		{
			message ??= $"E4982-10: manifest validator [{this}] check failed.";
			throw new ApplicationException(message);
		}
	}

	/// <summary>
	/// Short form that logs at debug severity when condition holds.
	/// </summary>
	protected void Trace(bool condition, string message, params object[] data)
	{
		if (condition)
		{
			Trace(true, LogSeverity.debug, message, data);
		}
	}
	protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
	{
		if (condition)
		{
			Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}
	}
	/// <summary>
	/// Logs at warning severity when condition holds.
	/// </summary>
	protected void Warning(bool condition, string message, params object[] data)
	{ 
		if (condition)
		{
			Trace(true, LogSeverity.warning, message, data);
		}
	}
	/// <summary>
	/// The base rule accepts every entry, and the subclasses call it before their own checks.
	/// </summary>
	public virtual bool Validate(IManifestEntry entry, PublicationRecord pr)
		=> true;

	public virtual async Task<IManifestEntry> Capture(IManifestEntry entry)
	{
		IPublicationManifest incoming = entry.Manifest;
		string pid =  GetPublicationIdentifier(entry);
		// update path
		// get manifest for publication
		IPublicationManifestTemplate? existing;
		DateTime capture = UniqueTimeSource.GetUniqueTime();
		string[] path = GetCapturePath(entry);
		CapturePath = path;
		// Null when no manifest.xml exists yet under the capture path, as on the first capture of
		// a publication.
		existing = GetManifest(CapturePath);
		ExistingManifest = existing;
		ManifestToCapture = XmlManifestFactory.Clone(incoming);
		PublisherInfo pi;
		// check if the manifest exists
		if (null != existing)
		{
			// do the merge: 
			// publisher fields
			// publications array
			// everything else is as per the publication
			Trace(true, LogSeverity.warning, "R4983-11: TODO: merge manifest:", existing.ToDebugString(), incoming.ToDebugString());
			// The stored publications replace the incoming ones, so results reported by an earlier
			// capture survive a re-capture; the stored PublisherInfo object is then modified in
			// place.
			ManifestToCapture.SetPublications(existing.Publications);
			pi = existing.PublisherInfo!;
		}
		else
		{ 			
			// fall through to defaults
			pi = new PublisherInfo();
		}
		// update precaptured fields
		pi.PublisherName = PublisherActor.UserName;
		pi.PublicationTime = capture;
		// Increments the version carried over from the stored manifest, so a stored version 3
		// becomes 4; a fresh PublisherInfo starts from its default.
		pi.Version = pi.Version + 1;

		// replace capture manifest in cs with the new version
		ManifestToCapture.SetPublisherInfo(pi);

		ChangeSet cs;
		// replace manifest element in entry with capture manifest MODIFY
		var original = entry.Self;
		List<Change> sequence = new List<Change>();
		// Rebuilds the element list in its original order and swaps only the element named
		// manifest.xml for the serialized ManifestToCapture; if the entry has no such element,
		// none is added.
		foreach (Change item in entry.Self.Elements)
		{
			if (item.Name == "manifest.xml")
			{
				sequence.Add(GetManifestToCaptureElement());
			}
			else
			{
				sequence.Add(item);
			}
		}
		cs = ChangeSetFactory.CreateChangeSet();
		cs = cs.WithElements(sequence);
		cs = cs.PrependPath(path);
		cs = Collections.Write(cs);
		// Element names are relative, so the capture path is prefixed before writing, and the
		// change set returned by Write is the one traced.
		Trace(Verbose, "M4982-17: publisher capture change-set:", cs.ToDebugString());
		// return indicia
		var entryc= await Collections.ManifestCache.GetEntry(path);
		// capture manifest template - equivalent to online version
		ManifestToPublish = XmlManifestFactory.Clone(ManifestToCapture, p => ShouldIncludeElement(p));
		// Returns the cache entry at the capture path, read after the write. ManifestToPublish is
		// a clone of the captured manifest filtered by ShouldIncludeElement.
		return entryc;
	}
	public virtual void ReportPublications(IEnumerable<PublicationResult> results)
	{
		ManifestToCapture.SetPublications(results);
		ChangeSet cs;
		// replace manifest element in entry with capture manifest
		cs = ChangeSetFactory.CreateChangeSet()
				.WithElement(GetManifestToCaptureElement())				
				.PrependPath(CapturePath);
		cs = Collections.Write(cs);
		Trace( true, LogSeverity.debug, $"M4984-07: publisher manifest {ManifestToCapture.PublicationIdentifier.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} captured:", cs.ToDebugString());
	}

	protected virtual string GetPublicationIdentifier(IManifestEntry mentry)
		=> mentry.Manifest.PublicationIdentifier;

	protected IPublicationManifestTemplate? GetManifest(IEnumerable<string> container)
	{
		// Looks for manifest.xml inside the given container path; a null from GetStats means there
		// is no such file and yields a null manifest.
		IEnumerable<string>? mpath = container.Append("manifest.xml");
		IPublicationManifestTemplate? manifest = null;
		Change? cx = Collections.GetStats(mpath);
		if (cx != null)
		{
			// The file stream is disposed when the if block ends, after the manifest has been
			// parsed.
			using var fs = DORLERIAStreamFactory.OpenFile(cx);
			manifest = XmlManifestFactory.Read(fs);
		}
		return manifest;
	}
	protected Change GetManifestToCaptureElement()
	{
		var ms=new MemoryStream();
		ManifestToCapture.Save(ms);
		// Rewinds after Save so the content is read from the start of the serialized manifest.
		ms.Position = 0;
		AdHocStreamContent content = new AdHocStreamContent(ms, true);
		Change change = ChangeSetFactory.File("manifest.xml", content).WithAuthor(PublisherActor.UserName);
		Trace(Verbose, "M4984-01: publisher *** MODIFIED *** manifest:", ManifestToCapture.ToDebugString());
		return change;
	}

	/// <summary>
	/// Filter used when cloning ManifestToPublish: it drops AccessControl and Publications and
	/// keeps every other element, and subclasses may override it.
	/// </summary>
	protected virtual bool ShouldIncludeElement(string p)
	{
		return p switch
		{
			"AccessControl" => false,
			"Publications" => false,    // skip publications
			_ => true
		};
	}
}
