/*
 * Builds a text dump of a certificate store, one line per certificate, with the subject
 * left-aligned in a 30-character column followed by its accept-voter count.
 */
using System.Text;

namespace BRIVOTEC.Security
{
    public static class CertificateStoreExtensions
    {
        public static string ToDebugString(this ICertificateStore cs)
        {
            StringBuilder buffer = new StringBuilder();
            foreach (var pair in cs.Certificates)
            {
                buffer.AppendFormat("D4748-02: [{0,-30}] {1}", pair.Subject, pair.NumberOfAcceptVoters);
                buffer.AppendLine();
            }
            return buffer.ToString();
        }
    }
}
