/*
 * Certificate store keyed by Subject. It registers certificates and looks up a subject's status,
 * its certificate, or the certificate from a given signer. It also returns a subject's peer
 * certificates and tells whether two subjects trust each other.
 */
using System.Collections.Generic;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Security.Abstract {
	public interface ICertificateStore {

		IEnumerable<CertificateSubjectStatus> Certificates { get; }

		bool RegisterCertificate(Certificate certificate);

		CertificateSubjectStatus LookupSubjectStatus(Subject subject);

		Certificate LookupSubjectCertificate(Subject subject);

		Certificate LookupCertificate(Subject subject, Subject signer);

		Certificate[] GetPeerCertificates(Subject subject);

		bool AreMutuallyTrusting(Subject left, Subject right);

		Subject GetOtherNodeCert4765(string keyid, string name);
	}
}
