using System;
using System.Collections.Generic;
using System.IO;
using DORLERIA.Changes;
using DORLERIA.Converters;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Manifest.Builder;
using Common;

namespace DORLERIA.Manifest.Inspection;

/// <summary>
/// The files a manifest includes, by name: a publication holds its files side by side, so a file
/// is named by the last segment of the URI it was included by, and a later file of the same name
/// takes the place of the earlier one.
/// </summary>
public class IncludeFiles
{
	private readonly OrderedDictionary<string, IncludeFile> _files = new();

	/// <summary>
	/// The path of the working directory inside the Working projector; null for its root.
	/// </summary>
	public string? RelativePath { get; init; }
	public string? WorkingDirectory { get; init; }
	public IFileSystemProjector? Working { get; init; }
	public IFileSystemProjector? Workspace { get; init; }
	public IFileSystemProjector? LocalFileSystem { get; init; }

	public int Count => _files.Count;
	public IEnumerable<IncludeFile> Files => _files.Values;

	public bool Contains(string name) => _files.ContainsKey(GetName(name));

	/// <summary>
	/// Relative paths are read in the working directory, or on the local disk when there is none;
	/// absolute paths outside the working directory in the workspace; "file" URIs on the local
	/// disk. A file that does not exist there is refused.
	/// </summary>
	public IncludeFile Add(string uri, IncludeDisposition disposition)
	{
		var d = new UriDiscriminator(uri, WorkingDirectory);
		IFileSystemProjector? projector;
		string path;

		if (d.IsLocal && d.InWorkingDirectory)
		{
			projector = Working ?? LocalFileSystem;
			path = Working != null && RelativePath != null ? RelativePath + "/" + d.RelativePath : d.RelativePath;
		}
		else if (d.IsLocal)
		{
			projector = Workspace;
			path = d.RelativePath;
		}
		else if (d.URI.Scheme == "file")
		{
			projector = new LocalFileSystemProjector(Path.GetDirectoryName(d.URI.LocalPath));
			path = Path.GetFileName(d.URI.LocalPath);
		}
		else
		{
			throw new NotSupportedException("E4966-12: include file URI " + uri.Quote() + " was not supported.");
		}

		var element = projector?.Stats(path);

		if (!element.IsUserVisible())
			throw new FileNotFoundException("E4966-11: include file " + uri.Quote() + " was not found.");

		var name = GetName(uri);
		var result = new ProjectorIncludeFile(name, disposition, uri, projector!, element!.WithName(name));
		_files[name] = result;
		return result;
	}

	/// <summary>
	/// Includes the content of a stream under the name of the path.
	/// </summary>
	public IncludeFile Add(string path, Stream content)
	{
		var name = GetName(path);
		var result = new StaticIncludeFile(name, content);
		_files[name] = result;
		return result;
	}

	private static string GetName(string uri) => new UriDiscriminator(uri).FileName;
}
