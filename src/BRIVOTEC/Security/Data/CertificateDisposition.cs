/*
 * Two-state certificate status; Active is the zero value and therefore the default.
 */
namespace BRIVOTEC.Security.Data
{
	public enum CertificateDisposition
	{
		Active = 0,
		Disabled = 1
	}
}
