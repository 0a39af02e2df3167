/*
 * Keeps a private static array of typeof references to P4536 group certificate, quorum, status and
 * serializer types.
 */
using System;
using System.Security.Cryptography.X509Certificates;

using Security.P4536;
using Security.P4536.Data;

namespace Security.Configuration
{
	class SECURITY_P4536_ComponentTypeSet
	{
		private static readonly Type[] _types = new Type[]
		{
			typeof(GroupMemberDisposition),
			typeof(GroupCertificateData),
			typeof(GroupQuorumData),
			typeof(GroupCertificateStatus),
			typeof(GroupCertificateSerializerBase)
		};
	}
}
