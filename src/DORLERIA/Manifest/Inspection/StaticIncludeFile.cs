using System.IO;
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Manifest.Builder;

namespace DORLERIA.Manifest.Inspection;

/// <summary>
/// An include file whose content is given as a stream, such as a page rewritten by the builder.
/// The stream stays with its owner, and it is read each time the element's content is read.
/// </summary>
public class StaticIncludeFile : IncludeFile
{
	public StaticIncludeFile(string name, Stream content)
		: base(name, IncludeDisposition.Inline)
	{
		Element = ChangeSetFactory.File(name, new AdHocStreamContent(content, owner: false));
	}

	public override Change Element { get; }
}
