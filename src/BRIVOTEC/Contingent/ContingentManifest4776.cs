/*
 * Wraps a loaded XML manifest and exposes its settings as typed properties, read with
 * namespace-qualified XPath against direct children of the root element. The constructor binds
 * prefix u to the application namespace and sets up lazy readers. Each lazily backed value is
 * parsed and checked on its first read, which must come after the document has been loaded, while
 * DisplayName is reread on every access. All reads go through ReadString, with ReadInt32 layered
 * on it. IsAcceptableNodeSigner compares a key certificate's subject against the contingent name.
 */
namespace BRIVOTEC.Contingent {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Collections.Specialized;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Xml;

	using Common;

	public class ContingentManifest4776 : XmlDocument, IContingentManifest {
		public const string ApplicationNamespaceURI = "urn:bralera.com:contingent:4776";
		/// <summary>
		/// Invalidate creates these Lazy fields and each is evaluated once, so a missing required
		/// element shows up as an exception on the first property read, not during Load.
		/// </summary>
		private Lazy<string               > _contingentname;
		private Lazy<int                  > _minimumredundancy;
		private Lazy<int                  > _maximumredundancy;
		private Lazy<ContingentSimulatorConfiguration> _simcon;
		private Lazy<string[]             > _endpoints;
		public string ContingentName {
			get {
				return _contingentname.Value;
			}
		}
		public string DisplayName {
			get {
				return ReadString("u:DisplayName", optional: true);
			}
		}
		public IEnumerable<string> EndPoints {
			get {
				return _endpoints.Value;
			}
		}
		public int MaximumRedundancy {
			get {
				return _maximumredundancy.Value;
			}
		}
		public int MinimumRedundancy {
			get {
				return _minimumredundancy.Value;
			}
		}
		public int MinimumNumberOfNodes {
			get {
				return 3;
			}
		}
		protected XmlNamespaceManager NM {
			get; 
		}
		public ContingentSimulatorConfiguration SimulatorConfiguration {
			get {
				return _simcon.Value;
			}
		}
		public ContingentManifest4776() {
			// The manager shares the document's NameTable, and every XPath in this class uses the
			// u prefix registered here, so elements outside the application namespace are never
			// found.
			NM = new XmlNamespaceManager(this.NameTable);
			NM.AddNamespace("u", ApplicationNamespaceURI);
			Invalidate();
		}
		public string ToDebugString() {
			var sb = new System.Text.StringBuilder();
			var ss = new XmlWriterSettings() {
				Indent = true
			};
			using (var wx = XmlWriter.Create(sb, ss)) {
				this.WriteTo(wx);
			}
			return sb.ToString();
		}
		private void Invalidate() {
			_contingentname = new Lazy<string               >(ValidateContingentName);
			_minimumredundancy = new Lazy<int                  >(ValidateMinimumRedundancy);
			_maximumredundancy = new Lazy<int                  >(ValidateMaximumRedundancy);
			_endpoints = new Lazy<string[]             >(() => ValidateEndPoints().ToArray());
			_simcon = new Lazy<ContingentSimulatorConfiguration>(ValidateSimCon);
		}
		private ContingentSimulatorConfiguration ValidateSimCon() {
			ContingentSimulatorConfiguration result = null;
			// Returns null when the element is absent, so callers must read a null configuration
			// as no simulator.
			if (DocumentElement.SelectSingleNode("u:SimulatorConfiguration", NM) is XmlElement scc) {
				result = new ContingentSimulatorConfiguration();
				result.Arguments = ReadString(scc, "@Arguments", optional: true);
				result.Executable = ReadString(scc, "@Executable", optional: true);
				result.RuntimeTypeReference = ReadString(scc, "@RuntimeTypeReference", optional: true);
				result.WorkingDirectory = ReadString(scc, "@WorkingDirectory", optional: true);
				result.Parameters = new NameValueCollection();
				// Each child element becomes a parameter keyed by its local name, with trimmed
				// text; a repeated name overwrites the earlier value because the indexer setter
				// replaces it.
				foreach (var ccp in scc.ChildNodes.OfType<XmlElement>()) {
					result.Parameters[ccp.LocalName] = ccp.InnerText?.Trim();
				}
			}
			return result;
		}
		private int ValidateMinimumRedundancy() {
			// An absent attribute yields 2, and the maximum likewise falls back to 5; a present
			// but non-numeric value throws instead of using the default, and minimum is not
			// compared with maximum.
			return ReadInt32("u:Redundancy/@Minimum", optional: true, defaultvalue: 2);
		}
		private int ValidateMaximumRedundancy() {
			return ReadInt32("u:Redundancy/@Maximum", optional: true, defaultvalue: 5);
		}
		private string ValidateContingentName() {
			return ReadString("u:ContingentName", optional: false);
		}
		/// <summary>
		/// Example: elements with text "n1; n2,n3" and "  " give n1, n2 and n3; the blank element
		/// is dropped, empty fragments between separators are removed and duplicates are kept.
		/// </summary>
		private IEnumerable<string> ValidateEndPoints() {
			return DocumentElement.SelectNodes("u:EndPoint", NM).OfType<XmlElement>().
				Select(u => u.InnerText).
				Where(u => !string.IsNullOrWhiteSpace(u)).
				Select(u => u.Trim()).
				SelectMany(SplitEndPointList);
		}
		private static IEnumerable<string> SplitEndPointList(string argument) {
			return argument.Split(new char[] { ' ', ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
		}
		#region IContingentManifest Members
		public bool IsAcceptableNodeSigner(Security.CubeNetPublicKeyInfo publickey) {
			// SCC BOOK 3924/ContingentMaM.htm#DLG-OlI_AF
			bool result = false;
			var certificate = publickey.KeyCertificate;
			if (certificate != null) {
				// 3. With respect of its Subject (the external key), the certificate specifies an Organizational Unit (OU-field) that corresponds to the name of the contingent. 
				if (SubjectHasOrganizationalUnit(certificate.Subject, ContingentName)) result = true;
			}
			return result;
		}
		/// <summary>
		/// Multi-valued RDNs are skipped, and the value under the organizational unit OID is
		/// compared ordinally, so OU "Alpha" does not match name "alpha"; an unparsable subject
		/// yields false instead of throwing.
		/// </summary>
		private static bool SubjectHasOrganizationalUnit(string subject, string unit) {
			X500DistinguishedName dn;
			try {
				dn = new X500DistinguishedName(subject);
			}
			catch (CryptographicException) {
				return false;
			}
			foreach (var rdn in dn.EnumerateRelativeDistinguishedNames()) {
				if (rdn.HasMultipleElements) continue;
				if (rdn.GetSingleElementType().Value == "2.5.4.11" &&
					string.Equals(rdn.GetSingleElementValue(), unit, StringComparison.Ordinal)) return true;
			}
			return false;
		}
		#endregion
		#region Core Content Accessors
		private string ReadString(string xpath, bool optional = false) {
			return ReadString(DocumentElement, xpath, optional);
		}
		/// <summary>
		/// An element match returns its full InnerText and an attribute match its Value, while any
		/// other node kind, such as a text node, throws NotSupportedException; a missing node gives
		/// null when optional and ArgumentException otherwise.
		/// </summary>
		private string ReadString(XmlElement c, string xpath, bool optional = false) {
			string result = null;
			var node = c.SelectSingleNode(xpath, NM);
			if (node != null) {
				if (node is XmlElement ex) {
					result = ex.InnerText;
				}
				else if (node is XmlAttribute ax) {
					result = ax.Value;
				}
				else {
					throw new NotSupportedException();
				}
			}
			if (result == null && !optional)
				throw new ArgumentException("E4776-11: XML content " + 
					xpath.Quote() + " was not found.");
			return result;
		}
		/// <summary>
		/// Worked: Minimum="3" gives 3, no attribute gives defaultvalue, and "three" throws even
		/// with optional true, because optional covers only absence.
		/// </summary>
		private int ReadInt32(string xpath, bool optional = false, int defaultvalue = 0) {
			int result = defaultvalue;
			var text = ReadString(xpath, optional: optional);
			if (text != null) {
				if (int.TryParse(text, out result) == false)
					throw new ArgumentException("E4776-12: XML content integer expected.");
			}
			return result;
		}
		#endregion

	}
}
