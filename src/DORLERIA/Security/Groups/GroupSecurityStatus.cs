using System.Collections.Generic;
using Security.P4536.Data;

namespace DORLERIA.Security.Groups
{
	/// <summary>
	/// provides group security status
	/// </summary>
	public class GroupSecurityStatus
	{
		/// <summary>
		/// Plain field holder with no validation; every field may be null.
		/// </summary>
		public byte[] Anchor;                                   // anchor
		public GroupQuorumData Quorum;                          // quorum data
		public List<GroupCertificateStatus> Certificates;       // certificate status list
	}
}
