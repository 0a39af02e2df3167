/*
 * Holds a keyword's text together with flags for case sensitivity and for whether it is implicit.
 */
namespace DORLERIA.Publications.Data;

public class ManifestKeyword
{
	public bool IsCaseSensitive;

	public bool IsImplicit;

	public string Text;
}
