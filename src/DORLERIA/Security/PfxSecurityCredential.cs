/*
 * Wraps a certificate chain, end certificate first, as a credential whose user name, identifiers
 * and trust flags are derived from the end certificate, and uses that certificate to wrap and
 * unwrap database key material in CMS envelopes. The constructor only checks that the chain is
 * non-empty before storing it. Each derived value is computed on first access through a Lazy field
 * and then reused. Export writes the chain as PKCS#12 under a password supplied by the caller,
 * while the stored password handle is used only to check a given password. Attributes live in a
 * locked dictionary, apart from the replaceable parameters object.
 */
using Common;
using Security.Context;
using Security.Interfaces.Passwords;
using Security.P4363;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Security.Authentication.ExtendedProtection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Common.X509;
using System.Security.Cryptography.Pkcs;
using Serialization.BER;



namespace DORLERIA.Security
	{
	[ObjectDebugCompact]
	public class PfxSecurityCredential : MarshalByRefObject, ISecurityContext, IServiceProvider, ICredential
		{
		/// <summary>
		/// Index 0 is the end certificate throughout the class, and the constructor guarantees at
		/// least one element.
		/// </summary>
		private readonly X509Certificate2[] _givenchain;
		/// <summary>
		/// Each Lazy field runs its Validate method once, on first read, so an exception from
		/// parsing the certificate surfaces at that property access and not in the constructor.
		/// </summary>
		private readonly Lazy<string> _username;
		private readonly Lazy<X509Certificate2Collection> _allcertificates;
		private readonly Lazy<Data.UserNameInfo> _nameinfo;
		private readonly Lazy<bool> _istrustedname;
		private readonly Lazy<bool> _isselfsigned;
		private readonly Lazy<string> _certid;
		/// <summary>
		/// Not readonly, because SetAttribute with the key "parameters" can replace it after
		/// construction.
		/// </summary>
		private ICredentialParameters _credpar;
		/// <summary>
		/// Guarded by locking the dictionary itself in SetAttribute and GetAttribute.
		/// </summary>
		private readonly Dictionary<string, object> _attributes;
		private readonly Lazy<string> _keyid;

		internal PfxSecurityCredential(PfxProtectionService service, X509Certificate2[] certcol, ICredentialParameters parameters = null)
			{
			// Runs first, so a null or empty chain throws before any other state is set.
			this._givenchain = this.ValidateArgumentCertificates(certcol);
			this._credpar = parameters;

			this.ID = Diagnostics.ObjectIDFactory.Allocate();

			this.Service = service ?? throw new ArgumentNullException(nameof(service));
			// Parameters may be null, in which case Password stays null and HasPassword is false.
			this.Password = parameters?.Password;
			this._attributes = new Dictionary<string, object>();

			// The delegates read each other (user name reads IsTrustedName and NameInfo), which
			// works because every Lazy is assigned before any Value can be read.
			this._username = new Lazy<string>(this.ValidateUserName);
			this._allcertificates = new Lazy<X509Certificate2Collection>(this.ValidateAllCertificates);
			this._istrustedname = new Lazy<bool>(this.ValidateIsTrustedName);
			this._isselfsigned = new Lazy<bool>(this.ValidateIsSelfSigned);
			this._certid = new Lazy<string>(this.ValidateCertificateIdentifier);
			this._nameinfo = new Lazy<Data.UserNameInfo>(this.ValidateNameInfo);
			this._keyid = new Lazy<string>(this.ValidateKeyIdentifier);
			}

		internal X509Certificate2Collection AllCertificates => this._allcertificates.Value;
		protected X509Certificate2[] Chain => this._givenchain;
		public string CertificateIdentifier => this._certid.Value;
		public string CommonName => this.NameInfo.BaseName;
		public string DeviceProtectionMethod => "password";
		/// <summary>
		/// HasPrivateKey, both identifiers and both CMS operations all go through this first chain
		/// element.
		/// </summary>
		public X509Certificate2 EndCertificate => this.Chain[0];
		public string FileName => this.Parameters.FileName;
		public bool HasPassword => this.Password != null;
		public bool HasPrivateKey => this.EndCertificate.HasPrivateKey;
		protected int ID { get; }
		public bool IsExportable => true;
		public bool IsSelfSigned => this._isselfsigned.Value;
		public bool IsTrustedName => this._istrustedname.Value;
		public string KeyIdentifier => this._keyid.Value;
		private Data.UserNameInfo NameInfo => this._nameinfo.Value;
		public ICredentialParameters Parameters => this._credpar;
		protected IPasswordHandle Password { get; }
		protected PfxProtectionService Service { get; }
		public string UserName => this._username.Value;

		private X509Certificate2[] ValidateArgumentCertificates(X509Certificate2[] certcol)
			{
			if(certcol == null) throw new ArgumentNullException(nameof(certcol));
			if(certcol.Length == 0) throw new ArgumentException("E4706-07: certificate required.");
			return certcol;
			}
		/// <summary>
		/// BaseName from this parse feeds both CommonName and UserName.
		/// </summary>
		private Data.UserNameInfo ValidateNameInfo() => Validation.UserNameValidator.ParseUserName(this.Chain[0].ExtractUserName(), false);
		private string ValidateUserName()
			{
			string username;

			// A certificate that is not self-signed yields the bare base name, and a self-signed
			// one gets its key identifier appended; for example, base name "svc" becomes "svc/"
			// followed by the Base32 key identifier, which keeps names from self-signed keys apart
			// as far as their key identifiers differ.
			if(this.IsTrustedName)
				{
				username = this.NameInfo.BaseName;
				}
			else
				{
                username = this.NameInfo.BaseName + "/" + this.EndCertificate.GetDORLERIAKeyIdentifier().ToBase32();
				}
			// Logged once per instance, since the Lazy caches the result.
			this.Trace(ShowVerbose, "M4279-07: PFX security derived username " + username.Quote() + ".");			
			return username;
			}
		/// <summary>
		/// Trust is decided by the end certificate alone not being self-signed; the other chain
		/// elements are not consulted.
		/// </summary>
		private bool ValidateIsTrustedName() => !CommonX509Methods.IsSelfSigned(this.EndCertificate);
		/// <summary>
		/// Requires a one-element chain, so a self-signed end certificate followed by more
		/// certificates counts as not self-signed here, while IsTrustedName is still false for it.
		/// </summary>
		private bool ValidateIsSelfSigned() => 1 == this._givenchain.Length && CommonX509Methods.IsSelfSigned(this._givenchain[0]);
		private X509Certificate2Collection ValidateAllCertificates() => new X509Certificate2Collection(this.Chain);
		/// <summary>
		/// GetCertHashString gives the SHA-1 thumbprint as hex, lower-cased here so identifiers
		/// compare the same regardless of case.
		/// </summary>
		private string ValidateCertificateIdentifier() => this.EndCertificate.GetCertHashString().ToLower();
		private string ValidateKeyIdentifier() => this.EndCertificate.GetDORLERIAKeyIdentifier().ToBase32();

		/// <summary>
		/// Virtual, so a subclass can override it, and ShowValidation follows whatever it returns.
		/// </summary>
		protected virtual bool ShowVerbose => ClassTrace.IsTraceEnabled(typeof(PfxSecurityCredential));
		protected bool ShowValidation => this.ShowVerbose;

		/// <summary>
		/// The ID from ObjectIDFactory keeps log headers from separate instances distinguishable.
		/// </summary>
		public override string ToString() => this.GetType().Name + "(" + this.ID.ToString() + ")";
		protected void Trace(bool condition, string message, params object[] data) => this.Trace(condition, LogSeverity.debug, message, data);
		/// <summary>
		/// The header left-aligns this object's ToString in 30 characters before the message, and
		/// nothing is logged when condition is false.
		/// </summary>
		protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
			{
			if(condition)
				{
				Log.Create(severity)
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
				}
			}
		protected void Warning(bool condition, string message, params object[] data)
			{
			if(condition)
				{
				Log.Create(LogSeverity.warning)
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
				}
			}
		protected void Check(bool condition, string message = null)
			{
			// Falls back to a generic message when none is given, as with the null check in
			// ExportForTransfer.
			if(!condition) throw new ApplicationException(message ?? "M4279-03: PFX security check error.");
			}
		
		public byte[] ExportEncryptionKey(IDatabaseKeyHandle argument)
			{
			byte[] content;

			// Only handles implementing IDatabaseKeyHandleExport that return non-null material can
			// be exported; both other cases throw the same NotSupportedException.
			if(argument is IDatabaseKeyHandleExport handle)
				{
				ProtectionKeyMaterial material = handle.GetKeyMaterial();
				if(material != null)
					{
					ContentInfo info = new ContentInfo(global::Security.P4363.Serialization.ProtectionKeySerializer.SerializeKeyMaterial(material));
					// The serialized key material is encrypted to the end certificate's public key
					// and the recipient is named by subject key identifier, so ImportEncryptionKey
					// on a credential with the matching private key can open it.
					CmsRecipient rn = new CmsRecipient(SubjectIdentifierType.SubjectKeyIdentifier, this.EndCertificate);
					EnvelopedCms cms = new EnvelopedCms(info);
					cms.Encrypt(rn);
					content = cms.Encode();
					this.Trace(this.ShowVerbose, "M4281-08: PFX @ExportEncryptionKey", HexDump.Convert(content, 16), BERNode.Parse(content).ToPrettyString());
					}
				else
					{
					throw new NotSupportedException("E4249-10: [" + argument + "] did not support extraction.");
					}
				}
			else
				{
				throw new NotSupportedException("E4249-10: [" + argument + "] did not support extraction.");
				}
			return content;
			}

		/// <summary>
		/// Reverses ExportEncryptionKey: decodes the envelope, decrypts with the end certificate as
		/// the only candidate, which needs its private key, deserializes the material and has the
		/// service load its encryption key.
		/// </summary>
		public IDatabaseKeyHandle ImportEncryptionKey(byte[] argument)
			{
			X509Certificate2Collection collection = new X509Certificate2Collection(this.EndCertificate);
			EnvelopedCms cms = new EnvelopedCms();
			cms.Decode(argument);
			cms.Decrypt(collection);
			ProtectionKeyMaterial material = global::Security.P4363.Serialization.ProtectionKeySerializer.DeserializeKeyMaterial(cms.ContentInfo.Content);
			IDatabaseKeyHandle result = this.Service.LoadKey(material.EncryptionKey);
			this.Trace(this.ShowVerbose, "M4281-09: PFX extracted CMS protection key (" + result.Checksum + ").");
			return result;
			}
		object IServiceProvider.GetService(Type stype)
			{
			// Returns this credential for any type it can be assigned to, interfaces included, the
			// service for IAONProtectionService, and null for anything else.
			if(stype.IsAssignableFrom(this.GetType()))
				{
				return this;
				}
			else if(stype == typeof(IAONProtectionService))
				{
				return this.Service;
				}
			else
				{
				return null;
				}
			}
		// EXPORTING
		
		public Task<byte[]> ExportForTransfer(Data.SecurityExportParameters parameters)
			{
			// Null parameters fail with the generic check message, and a missing private key fails
			// before the password is read.
			this.Check(parameters != null);
			this.Check(this.EndCertificate.HasPrivateKey, "E5142-13: private-key unavailable.");
			// The export password comes from the parameters, not from the credential's stored
			// Password.
			string password = ExtractPasswordText(parameters.Password);
			return Task.FromResult(this.ExportToPkcs12(password));
			}
		public bool CheckPassword(IPasswordHandle givenpassword)
			{
			bool result = false;
						
			// Only IPasswordKeyHandle values can be compared; any other type, and null because the
			// type test fails on null, throws NotSupportedException.
			if(givenpassword is global::Security.Interfaces.IPasswordKeyHandle key)
				{
				result = this.Password.ComparePassword(key);
				}
			else
				{
				throw new NotSupportedException("E4828-04: object [" + givenpassword + "] does not support [IPasswordKeyHandle].");
				}
			return result;
			}
		public object GetCertificate(string format)
			{
			object result;

			// Only "x509" is served, returning the whole chain as a collection; private-key access
			// is refused explicitly.
			switch(format)
				{
				case "x509":
					result = this.AllCertificates;
					break;
				case "rsa-private-key":
					throw new NotSupportedException("E5113-10: private access not supported.");
				default:
					throw new NotSupportedException("E4911-12: certificate format " + format.Quote() + " was not supported.");
				}
			return result;
			}
		public void SetAttribute(string key, object value)
			{
			// Replaces the parameters, and with them FileName, but not Password, which was fixed
			// at construction.
			if(key == "parameters")
				{
				ICredentialParameters parameters = value as ICredentialParameters;
				if(parameters == null)
					{
					throw new ArgumentException("E5110-07: credential parameters required.");
					}
				this._credpar = parameters;
				}
			else if(NameValidation.ValidateDashedString(key))
				{
				lock(this._attributes)
					{
					if(value == null)
						{
						this._attributes.Remove(key);
						}
					else
						{
						this._attributes[key] = value;
						}
					}
				}
			else
				{
				throw new ArgumentException("E5001-20: attribute key malformed.");
				}
			}
		public object GetAttribute(string key)
			{
			lock(this._attributes)
				{
				// A missing key returns null, the same as a key that was set to null and so
				// removed.
				this._attributes.TryGetValue(key, out object value);
				return value;
				}
			}
		internal byte[] ExportToPkcs12(string password)
			{
			byte[] content;
			// IsSelfSigned implies a one-element chain, so both branches export the same
			// certificates; they differ only in exporting directly or through a collection.
			if(this.IsSelfSigned)
				{
				content = this.EndCertificate.Export(X509ContentType.Pfx, password);
				}
			else
				{
				X509Certificate2Collection collection = new X509Certificate2Collection(this.Chain);
				content = collection.Export(X509ContentType.Pfx, password);
				}
			return content;
			}
		/// <summary>
		/// Accepts a password handle that can yield plain text, or a plain string; null and any
		/// other type throw, each with its own message.
		/// </summary>
		private string ExtractPasswordText(object argument)
			{
			string result;
			if(argument is IPasswordHandle handle)
				{
				if(!handle.GetPlainText(out result))
					{
					throw new ArgumentException("E4680-07: password unavailable.");
					}
				}
			else if(argument is string text)
				{
				result = text;
				}
			else if(argument == null)
				{
				throw new ArgumentException("E4680-06: password argument required.");
				}
			else
				{
				throw new ArgumentException("E4680-05: password argument not supported.");
				}

			return result;
			}
		}
	}
