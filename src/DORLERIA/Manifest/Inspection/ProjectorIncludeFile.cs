using DORLERIA.Changes;
using DORLERIA.FileSystems;
using DORLERIA.Manifest.Builder;

namespace DORLERIA.Manifest.Inspection;

/// <summary>
/// An include file found in a projector (the working directory, the workspace or the local disk).
/// </summary>
public class ProjectorIncludeFile : IncludeFile
{
	public ProjectorIncludeFile(string name, IncludeDisposition disposition, string uri, IFileSystemProjector projector, Change element)
		: base(name, disposition)
	{
		URI = uri;
		Projector = projector;
		Element = element;
	}

	/// <summary>
	/// The URI the file was included by.
	/// </summary>
	public string URI { get; }
	public IFileSystemProjector Projector { get; }

	/// <summary>
	/// The stats of the file in its projector when it was included.
	/// </summary>
	public override Change Element { get; }
}
