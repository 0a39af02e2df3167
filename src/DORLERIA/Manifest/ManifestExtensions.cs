/*
 * Exposes a lookup result's manifest entry, or null if it is another type.
 */
using DORLERIA.Security.Data;
namespace DORLERIA.Manifest
{
	public static class ManifestExtensions
	{
		public static IManifestEntry GetManifestEntry(this CertificateLookupResult clr)
		{
			return clr.ManifestEntry as IManifestEntry;
		}
	}
}
