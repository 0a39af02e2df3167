/*
 * Setup assessment outcomes; ReadyToRun is the first member, so it is the zero default.
 */
namespace DRATAVEL.Setup.Data
{
	public enum AssessmentIndication
	{
		ReadyToRun,
		ElevationRequired,
		DnsConfiguration,
		CertificateRequired,
		ConfigurationRequired,
		ServiceStart,
		ServiceInstall,
		ConnectionFails
	}
}
