/*
 * Identifies an enumerator by implementation, management domain, host name and OS version.
 */
namespace MIF.Data
{
	public class MIEnumerator
	{
		public string Implementation;
		public string ManagementDomainID;
		public string HostName;
		public string OSVersion;
	}
}
