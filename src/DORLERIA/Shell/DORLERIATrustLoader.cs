using DORLERIA;
using DORLERIA.Security;
using Common;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace DORLERIA.Shell
{

    /// <summary>
    /// Decode the a collection of trust specifications in the DORLERIA standard trust format. The default namespace that defines the
    /// trust elements names is "quasadex:trust-5258". Other entity property blocks may accompany the trust elements in fields other than
    /// the documentElement. For instance, an entity property block in the "Protocol" field. 
    /// </summary>
    public class DORLERIATrustLoader
    {
        /// <summary>
        /// Set this through WithProtection before loading. LoadCertificateHash dereferences it, so
        /// a null value fails on the first CertificateHash element.
        /// </summary>
        public IAONProtectionService Protection { get;  private set; }

        public DORLERIATrustLoader()
        {
        }

        /// <summary>
        /// Returns this so the call can be chained after the constructor.
        /// </summary>
        public DORLERIATrustLoader WithProtection(IAONProtectionService protection)
        {
            Protection = protection;
            return this;
        }

        /// <summary>
        /// Load a trust specification from a file. This method spawns an XmlReader and calls the LoadTrustSettings(XmlReader) method
        /// that does the actual work.
        /// </summary>
        /// <param name="filename">Name of the trust specification file (in DORLERIA trust specifcation format).</param>
        public void LoadTrustFile(string filename)
        {
            using (var reader = XmlReader.Create(filename)) {
                LoadTrustSettings(reader);
            }
        }


        public void LoadTrustSettings(XmlReader reader)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(reader);

            var nt = doc.NameTable;
            var nm = new XmlNamespaceManager(nt);
            nm.AddNamespace("u", "quasadex:trust-5258");

            // Only element children of the document element are read, matched by LocalName alone,
            // so the namespace is not checked. Any other element aborts with
            // NotSupportedException. Hashes accepted before that element stay accepted.
            foreach (var element in doc.DocumentElement.ChildNodes.OfType<XmlElement>()) {
                if (element.LocalName == "CertificateHash") { 
                    LoadCertificateHash(element);
                } else {
                    throw new NotSupportedException("E5258-23: trust list element " + element.LocalName.Quote() + " was not supported.");
                }
            }
        }

        /// <summary>
        /// Load a "CertificateHash" element from the trust specification. The "CertificateHash" element provides
        /// an expected SHA256 of the serialized (binary) certificate.
        /// </summary>
        /// <param name="e">The XML element.</param>
        private void LoadCertificateHash(XmlElement e)
        {
            // InnerText is hex. A SHA-256 hash is 32 bytes, so it is 64 hex digits.
            var data = Common.HexEncoding.GetBytes(e.InnerText);
            Protection.Validator.SetAccept(data, true);
        }

    }
}
