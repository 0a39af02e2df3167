using DORLERIA.Changes;
using DORLERIA.Manifest.Builder;

namespace DORLERIA.Manifest.Inspection;

/// <summary>
/// A file a manifest includes: its name in the publication and the element that carries its
/// content.
/// </summary>
public abstract class IncludeFile
{
	protected IncludeFile(string name, IncludeDisposition disposition)
	{
		Name = name;
		Disposition = disposition;
	}

	public string Name { get; }
	public IncludeDisposition Disposition { get; }
	public abstract Change Element { get; }

	public override string ToString() => GetType().Name + "(" + Name + ")";
}
