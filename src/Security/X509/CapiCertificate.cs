/*
 * Wraps a platform X509Certificate2 as an X50XCertificate and fills in the subject, issuer, public
 * key, serial number, principal name and extensions by parsing the certificate's DER.
 * PublicKeyInfo reads and writes the SubjectPublicKeyInfo structure and picks an RSA or EC
 * subclass from the algorithm OID; ECPublicKeyInfo stores the key as an uncompressed curve point.
 * ExtensionFactory turns each raw extension into a typed object taken from a fixed OID map, and
 * DistributionPoint reads and writes one CRL distribution point entry.
 */
using Common;
using Serialization.BER;
using Security.Exceptions;
using Security.Interfaces.Certificates;
using Security.Methods.Asymmetric;
using Security.X509;
using Security.X509.Extensions;
using Security.X500;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.X509
{
    internal class CapiCertificate : X50XCertificate
    {
		private readonly byte[] _certid;
		private readonly X509Certificate2 _cert;
		private bool _iselfsigned;
		private string _name;

		public override object Algorithm { get { return GetAlgorithm(); } }
		public override string Name => _name;
		public override byte[] CertificateID { get { return _certid; } }
		public override AsymmetricAlgorithm PrivateKey { get { return _cert.PrivateKey; } }
		public override X509Certificate2 Native { get { return _cert; } }
		public override string CertHashString => _cert.GetCertHashString();
		public override bool IsValid => true;
		public override bool IsSelfSigned => _iselfsigned;

		public CapiCertificate(X509Certificate2 cert)
		{
			byte[] rawdata = cert.RawData;
			_cert = cert;
			// The certificate id is the SHA-256 of the DER bytes, so two wrappers of the same
			// certificate share an id.
			_certid = rawdata.ToSHA256();
			Initialize(rawdata);
		}
		public CapiCertificate(byte[] rawdata)
		{
			_cert = new X509Certificate2(rawdata);
			_certid = rawdata.ToSHA256();
			Initialize(rawdata);
		}
		public CapiCertificate(byte[] rawdata, string password)
		{
			_cert = new X509Certificate2(rawdata, password);
			// The input may be a password-protected container, so the id and the parsing use the
			// certificate's own DER rather than the input bytes.
			_certid = _cert.RawData.ToSHA256();
			Initialize(_cert.RawData);
		}

		private void Trace(string format, params object[] args)
		{
			Log.Debug($"[CapiCertificate] {format}", args);
		}

		public override void SetPrivateKey(AsymmetricAlgorithm alg)
		{
			_cert.PrivateKey = alg;
		}
		private void Initialize(byte[] rawdata)
		{
			byte[] subjectdata = _cert.SubjectName.RawData;
			Subject = new DistinguishedName(subjectdata);
			byte[] issuerdata = _cert.IssuerName.RawData;
			Issuer = new DistinguishedName(issuerdata);
			// Self-signed means the subject and issuer DER bytes are exactly equal; the same name
			// encoded differently does not count.
			_iselfsigned = ByteArrayComparer.CompareS(subjectdata, issuerdata) == 0;

			// Nodes[0] is the TBSCertificate. With the explicit version, child 6 is
			// subjectPublicKeyInfo; a v1 certificate without the version field has it at child 5.
			var node = BERNode.Parse(rawdata).Nodes[0];
			int offset = node.Nodes.Count > 0 && node.Nodes[0].Tag.Number == 0 ? 1 : 0;
			// Example: for a v3 certificate, child 0 carries tag [0], so offset is 1, at least 7
			// children are required, and Nodes[6] is read as the key info.
			if (node.Nodes.Count < 6 + offset)
				throw new CertificateFormatException("E2553-01: CAPI missing [PublicKeyInfo] in X.509 certificate data.");

			KeyInfo = PublicKeyInfo.Load(node.Nodes[5 + offset]);
			SerialNumber = _cert.GetSerialNumber();
			// The principal name is derived from the parsed subject distinguished name.
			_name = Security.Converters.DistinguishedNameConverter.ConvertToPrincipalName(Subject);
			foreach (var cert in _cert.Extensions)
			{
				var ext = ExtensionFactory.Load(ObjectIdentifier.Parse(cert.Oid.Value), cert.Critical, cert.RawData);
				ext.DisplayName = cert.Oid.FriendlyName;
				// Unregistered OIDs come back as UnknownExtension, so null is returned only when a
				// registered type does not derive from ExtensionBase.
				if (ext != null)
					Extensions.Add(ext);
				else
					Log.Warning("W2553-02: CAPI certificate extension {0} not processed.", cert.Oid.FriendlyName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate));
			}
		}
		private object GetAlgorithm()
		{
			// Returns the run-time type of KeyInfo, such as ECPublicKeyInfo, not an algorithm
			// instance.
			return KeyInfo.GetType();
		}
	}
    public class DistributionPoint
    {
        public GeneralName Name { get; set; }
        public byte[] Reasons { get; set; }

        public DistributionPoint() { }
        public DistributionPoint(BERNode node)
        {
            Load(node);
        }
        public void Load(BERNode parentnode)
        {
            // A child tagged [0] supplies the name and one tagged [1] supplies the reason bits as
            // raw bytes; all other tags are skipped.
            parentnode.ValidateTag(UniversalTags.SEQUENCE);
            foreach (var node in parentnode.Nodes)
            {
                switch (node.Tag.Number)
                {
                    case 0:
                        LoadName(node);
                        break;
                    case 1:
                        Reasons = node.Value;
                        break;
                }
            }            
        }
        private void LoadName(BERNode parentnode)
        {
            // Only a [0] child inside the name is read, taking its first GeneralName; a later [0]
            // child would replace an earlier one.
            foreach (var node in parentnode.Nodes)
            {
                if (node.Tag.Number == 0)
                {
                    Name = new GeneralName(node.Nodes[0]);
                }
            }
        }

        public BERNode ToNode()
        {
            // Writes the name as [0] wrapping [0] wrapping the GeneralName, matching what LoadName
            // reads; Reasons are not written.
            var node = BERNode.CreateSequence();
            if (Name != null)
            {
                BERNode namenode = new BERNode(new X690Tag(TagClass.CONTEXT, true, 0));
                namenode.Nodes.Add(BERNode.CreateContextSpecific(0, Name.ToNode()));
                node.Nodes.Add(namenode);
            }
            return node;
        }
    }

    internal class ECPublicKeyInfo : PublicKeyInfo
    {
        private System.Security.Cryptography.ECDsa _dsa;
		private ECCurve _curve;

		public override Methods.AsymmetricMethod Algorithm => new ECDSAPublicKey();
		public override AsymmetricAlgorithm Key => _dsa;

        public ECPublicKeyInfo(ObjectIdentifier algpar, byte[] argument)
        {
            // The curve has to be set before Decode runs, because Decode puts _curve into the key
            // parameters.
            _curve = SelectCurve(algpar);
            Decode(argument);
        }

        private ECCurve SelectCurve(ObjectIdentifier algpar)
        {
            return 	ECCurve.CreateFromOid(Oid.FromOidValue(algpar.ToString(), OidGroup.All));
        }

        protected override BERNode EncodeAlgorithmID()
        {
			// The AlgorithmIdentifier carries the curve OID as its parameter, which
			// PublicKeyInfo.Load reads back to choose the curve.
			var node1 = BERNode.CreateObjectIdentifier(Security.Converters.AlgorithmConverter.GetAlgorithmIdentifier(Algorithm));
			var node2 = BERNode.CreateObjectIdentifier(_curve.Oid.Value);
            return BERNode.CreateSequence(node1, node2);
        }
        protected override BERNode EncodePublicKey()
        {
			return BERNode.CreateBitString(Encode());
        }
		private byte[] Encode()
		{
			byte[] buffer;
			var p = _dsa.ExportParameters(false);
			// Uncompressed point layout 0x04 || X || Y; with 32-byte coordinates the buffer is 1 +
			// 32 + 32 = 65 bytes.
			buffer = new byte[1 + p.Q.X.Length + p.Q.Y.Length];
			buffer[0] = 0x04;
			Array.Copy(p.Q.X, 0, buffer, 1, p.Q.X.Length);
			Array.Copy(p.Q.Y, 0, buffer, 1 + p.Q.X.Length, p.Q.Y.Length);
			return buffer;
		}
        private void Decode(byte[] argument)
        {
            // Splits the point after its leading byte. Example: 65 bytes gives len 32, X from
            // bytes 1 to 32 and Y from bytes 33 to 64.
            int len = (argument.Length - 1) / 2;
            var p = new ECParameters
            {
                Curve = _curve,
				Q = new ECPoint()
				{
					X = argument.Extract(1, len),
					Y = argument.Extract(1 + len, len)
				}
			};
            _dsa = ECDsa.Create(p);
        }
    }	
    public static class ExtensionFactory
    {
        /// <summary>
        /// Maps an extension OID to the type created for it; it is filled only by the static
        /// constructor, and registering an OID a second time replaces the earlier type.
        /// </summary>
        private static Dictionary<ObjectIdentifier, Type> _map;
        static ExtensionFactory()
        {
            _map = new Dictionary<ObjectIdentifier, Type>();
            RegisterExtensionType(ObjectIdentifiers.SubjectKeyIdentifierExtension, typeof(SubjectKeyIdentifierExtension));
            RegisterExtensionType(ObjectIdentifiers.AuthorityKeyIdentifierExtension, typeof(AuthorityKeyIdentifierExtension));
            RegisterExtensionType(ObjectIdentifiers.BasicConstraintsExtension, typeof(BasicConstraintsExtension));
            RegisterExtensionType(ObjectIdentifiers.CRLDistributionPointsExtension, typeof(CRLDistributionPointsExtension));
            RegisterExtensionType(ObjectIdentifiers.KeyUsageExtension, typeof(KeyUsageExtension));
            RegisterExtensionType(ObjectIdentifiers.ExtendedKeyUsageExtension, typeof(ExtendedKeyUsageExtension));
        }
        private static void Trace(string format, params object[] args)
        {
            Log.Debug(format, args);
        }
        private static void RegisterExtensionType(ObjectIdentifier oid, Type type)
        {
            _map[oid] = type;
        }
        public static ExtensionBase Load(ObjectIdentifier oid, bool critical, byte[] rawdata)
        {
            ExtensionBase eb;
            // An unregistered OID still yields an extension that keeps its raw bytes; a registered
            // type is built through its parameterless constructor and then given the raw data.
            if (!_map.TryGetValue(oid, out Type type))
                eb = new UnknownExtension(oid, rawdata);
            else
            {
                eb = Activator.CreateInstance(type) as ExtensionBase;
                if (eb == null)
                {
                    Trace("oid {0} maps to incompatible type [{0}].", oid, type.FullName);
                    return null;
                }
                eb.RawData = rawdata;
            }
            // The critical flag is applied on both the known and the unknown path.
            eb.Critical = critical;
            return eb;
        }
    }
    public abstract class PublicKeyInfo
    {
		public abstract Security.Methods.AsymmetricMethod Algorithm { get; }
        public abstract AsymmetricAlgorithm Key { get; }
		/// <summary>
		/// SHA-1 over the re-encoded SubjectPublicKeyInfo, recomputed on every access.
		/// </summary>
		public byte[] KeyID => ToNode().GetOuterBytes().ToSHA1();
		protected ObjectIdentifier AlgorithmClass { get; private set; }

		public static PublicKeyInfo Load(BERNode outernode)
		{
			BERNode innernode;
			PublicKeyInfo pki = null;
			innernode = outernode.Nodes[0];
			ObjectIdentifier algid;
			// Child 0 of the outer node is the AlgorithmIdentifier and child 1 is the key BIT
			// STRING; the algorithm parameter is optional and null when absent.
			var buffer = outernode.Nodes[1].GetBitString();
			algid = innernode.Nodes[0].GetObjectIdentifier();
			BERNode algpar = 1 < innernode.Nodes.Count ? innernode.Nodes[1] : null;
			// RSA ignores any parameter, EC requires a curve OID, and any other algorithm throws.
			if (algid == ObjectIdentifiers.RSA)
			{
				pki = new RSAPublicKeyInfo(buffer);
			}
			else if(algid == ObjectIdentifiers.EC)
			{
				var oid = algpar.GetObjectIdentifier();
				if (oid != null)
					pki = new ECPublicKeyInfo(oid, buffer);
				else
					throw new ArgumentException("E4761-10: expected ECC curve parameter.");
			}
			else
				throw new SecurityUnsupportedException("E2398-19: X509 unsupported algorithm, identifier " + outernode.Nodes[0].ToPrettyString() + ".");
			// The parsed algorithm OID is recorded for every subclass that Load creates.
			pki.AlgorithmClass = algid;
			return pki;
		}

		public static PublicKeyInfo CreateFromAlgorithm(AsymmetricAlgorithm asyalg)
		{
			PublicKeyInfo pki;
			// Only RSA keys can be wrapped from a platform algorithm; EC and others throw.
			if (asyalg is RSA rsa)
				pki = new RSAPublicKeyInfo(rsa);
			else
				throw new NotSupportedException("R4578-06: algorithm [" + asyalg + "] was not supported.");
			return pki;
		}

        public PublicKeyInfo()
        {
        }
        public BERNode ToNode()
        {
            // SEQUENCE { algorithm, subjectPublicKey }; subclasses supply both parts, and the EC
            // subclass overrides the identifier to add its curve.
            var algorithmid = EncodeAlgorithmID();
            var publickey = EncodePublicKey();
			return BERNode.CreateSequence(algorithmid, publickey);
        }
		protected virtual BERNode EncodeAlgorithmID()
		{
			return new Converters.AlgorithmConverter().ConvertToAlgorithmIdentifier(Algorithm);
		}
		protected abstract BERNode EncodePublicKey();
	}
}
