/*
 * Runs a three-step challenge exchange, with the step chosen by the request's content type. A raw
 * X.509 or PKCS#7 certificate body, sent with the client's R1 nonce in the Authorization header,
 * starts a session. A per-request AuthenticationContext derives a secret from R1 and a random R2,
 * registers its verifier and a new access token with the database accessor, and answers 202 with
 * the secret encrypted to the certificate's RSA key. Any other request is treated as step three
 * and must present the verifier in Base32. A recognised verifier gets the serialized token with
 * 200; otherwise the answer is 403, or 401 when no verifier is given.
 */
namespace DRATAVEL.Network.Host;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DRATAVEL.Converters;
using DRATAVEL.Data;
using DRATAVEL.Diagnostics;
using DRATAVEL.Network.Abstract;
using global::Common;
using global::Security.Context;
using global::Security.OAuth;


/// <remarks> HTTP verb: * <br /> path: * </remarks>
internal class CUBE_AUTH: WebTask
{
	/// <summary>
	/// Holds one request's challenge values. Each value is computed lazily and then cached, so the
	/// verifier and the encrypted secret come from the same R2. Nonce_R1 must be set before Secret,
	/// Verifier or ProtectedSecret is read.
	/// </summary>
	class AuthenticationContext
	{
		private readonly Lazy<byte[]> _secret;
		private readonly Lazy<byte[]> _protectedsecret;
		private readonly Lazy<byte[]> _nonce;
		private readonly Lazy<string> _token;

		public X509Certificate2 Certificate {get; }

		/// <summary>Gets/Sets the R1 challenge value.</summary>
		public byte[]? Nonce_R1 {get; set; }

		/// <summary>Gets the R2 challenge value.</summary>
		public byte[] Nonce_R2 => this._nonce.Value;

		/// <summary>Gets the CERAM secret.</summary>
		public byte[] Secret => this._secret.Value;

		/// <summary>Gets the protected CERAM secret.</summary>
		public byte[] ProtectedSecret => this._protectedsecret.Value;

		/// <summary>Gets the CERAM verifier.</summary>
		public byte[] Verifier => this.Secret.ToSHA256();

		/// <summary>Gets the resource-owner password token.</summary>
		public string AccessToken => this._token.Value;

		public CUBE_AUTH Parent { get; }

		/// <summary>Constructs the A4282-01 authentication context in preparation for verifying challenge response tokens.</summary>
		public AuthenticationContext(CUBE_AUTH parent,X509Certificate2 certificate)
		{
			this.Parent = parent;
			this.Certificate = certificate;
			this._secret = new(this.ValidateSecret);
			this._protectedsecret = new(this.ValidateProtectedSecret);
			this._nonce = new(this.ValidateNonce);
			this._token = new(this.ValidateToken);
		}

		private byte[] ValidateNonce()
		{
			RandomNumberGenerator rng = RandomNumberGenerator.Create();
			byte[] buffer = new byte[16];

			rng.GetBytes(buffer);

			this.Parent.Trace(this.Parent.ShowVerbose,"M4286-04: WAS using R2 of " + buffer.Length.ToString() + " bytes.");

			return buffer;
		}

		private byte[] ValidateProtectedSecret()
		{
			byte[] result;

			// Encrypts the secret with PKCS#1 v1.5 padding, so only the holder of the
			// certificate's private key can recover it.
			using (RSA rsa = this.Certificate.GetRSAPublicKey()!)
				result = rsa.Encrypt(this.Secret,RSAEncryptionPadding.Pkcs1);

			return result;
		}

		private byte[] ValidateSecret()
		{
			// Starts from a CloneBuffer of R1 and applies Xor with the 16-byte R2, which is
			// generated on first use.
			byte[] result = this.Nonce_R1.CloneBuffer();

			result.Xor(this.Nonce_R2);

			return result;
		}

		private string ValidateToken()
		{
			RandomNumberGenerator rng = RandomNumberGenerator.Create();
			byte[] buffer = new byte[16];

			rng.GetBytes(buffer);

			// The access token is sixteen random bytes written as Base32 text.
			string result = buffer.ToBase32();

			this.Parent.Trace(this.Parent.ShowVerbose,"M4286-08: WAS using new token.");

			return result;
		}
	}

	/// <summary>Gets the Header scheme.</summary>
	public static string Scheme => "A4282-01";

	/// <summary>Content-type description string.</summary>
	public static string TokenContentType = "x-application/a4282-01";

	/// <summary>Gets the certificate manager providing access to CERAM authentication certificates.</summary>
	public IClientCertificateManager CCM => this.Dispatcher.Server.CCM;

	public CUBE_AUTH(WebCallContext cc): base(cc)
	{
	}

	/// <summary>
	/// The authentication trace flag also switches on verbose tracing.
	/// </summary>
	protected override bool ShowVerbose => base.ShowVerbose || ClassTrace.IsTraceEnabled(typeof(DRATAVELAuthenticationTraceFlag));

	protected override bool OnBegin()
	{
		string? contenttype = this.Request.ContentType;
		string? authorization = this.Request.Headers["Authorization"];

		// The request header contains the CERAM verifier.

		this.Trace(this.ShowVerbose,
				"R4281-19: WAS method " + this.Request.HttpMethod +
				(string.IsNullOrWhiteSpace(contenttype) ? "" : " content " + contenttype.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)) +
				" authorization " + authorization.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " ...");

		// Content types are compared exactly, so a value that carries parameters, such as a
		// charset suffix, falls through to the token step.
		if (contenttype == "x-application/x509-certificate") 
		{
			// Step 1:
			X509Certificate2 certificate = new(this.GetRequestContentBytes());
			AuthenticationContext ac = new(this,certificate);
			ac.Nonce_R1 = this.ExtractNonce();

			this.Trace(this.ShowVerbose,"M4282-10: WAS authenticate " + certificate.Subject.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " ...");

			AuthRequestParameters parameters = new();

			parameters = CertificateConverter.PopulateCertificateParameters(certificate,parameters);

			// Reading Verifier here forces R2 and the secret to be computed. Because they are
			// cached, the ProtectedSecret written below encrypts the same secret whose verifier
			// was registered.
			this.DA.AuthRequest(ac.Verifier,ac.AccessToken,parameters);

			// A 202 status with the scheme in WWW-Authenticate tells the caller to continue the
			// exchange, with the encrypted secret in the body.
			this.Response.StatusCode = 202;
			this.Response.AddHeader("WWW-Authenticate",$"{Scheme}");
			this.Response.ContentType = $"x-application/{Scheme}";
			this.Response.OutputStream.Write(ac.ProtectedSecret);
		}
		else if (contenttype == "application/pkcs7-mime")
		{
			// Step 2:
			X509Certificate2Collection certcol = new();
			certcol.Import(this.GetRequestContentBytes());
			// Unlike step 1, the certificate and the request parameters come from a security
			// context opened over the imported collection.
			AuthenticationContext ac = this.AuthenticateStart(certcol);

			this.SendChallengeResponse(ac);
		}
		else // token challenge:
		{
			// Step 3:
			byte[]? verifier = this.TryExtractVerifier(authorization);

			if (verifier != null)
			{
				// Only an AuthTokenData outcome is accepted; null or any other object ends in 403.
				object? verificationoutcome = this.DA.AuthValidate(verifier);

				if (verificationoutcome is AuthTokenData tokendata)
				{
					AccessToken token = new();
					token.access_token = tokendata.AccessToken;
					token.expires_in = tokendata.ExpiresIn;

					byte[] content = new WebAuthenticationSerializer().SerializeToken(token);

					this.Response.StatusCode = 200;
					this.Response.ContentType = TokenContentType;
					this.Response.OutputStream.Write(content);

					this.Trace(this.ShowVerbose,"M4287-09: WAS authentication successful, token created.");
				}
				else
				{
					// unsupported token!
					this.Warning(true,"W4352-12: WAS token [" + verificationoutcome + "] was not supported.");
					this.Response.StatusCode = 403;
				}
			}
			else
			{
				// A missing header, a header with no second word or a value that is not valid
				// Base32 all end here as 401, with the scheme advertised again.
				this.Response.StatusCode = 401;
				this.Response.AddHeader("WWW-Authenticate",$"{Scheme}");
			}
		}

		return true;
	}

	private AuthenticationContext AuthenticateStart(X509Certificate2Collection certcol)
	{
		// Obtain a security context using the certificate from the request, and get the available information.
		ISecurityContext ac = this.Dispatcher.Server.Protection.OpenCredential(certcol);
		X509Certificate2 certificate = ac.GetX509Certificate2(false);
		AuthenticationContext result = new(this,certificate);

		result.Nonce_R1 = this.ExtractNonce();

		this.Trace(this.ShowVerbose,"M4282-10: WAS authenticate " + ac.UserName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " ...");

		AuthRequestParameters parameters = new();

		parameters = CertificateConverter.PopulateCertificateParameters(ac,parameters);

		this.DA.AuthRequest(result.Verifier,result.AccessToken,parameters);

		return result;
	}

	private void SendChallengeResponse(AuthenticationContext ac)
	{
		this.Response.StatusCode = 202;
		this.Response.AddHeader("WWW-Authenticate",$"{Scheme}");
		this.Response.ContentType = $"x-application/{Scheme}";

		this.Response.OutputStream.Write(ac.ProtectedSecret);
	}

	/// <summary>
	/// Decodes the text after the first space as Base32 and ignores the first word, so the scheme
	/// is not checked here; for example, 'Bearer XYZ' is decoded from 'XYZ'.
	/// </summary>
	private byte[]? TryExtractVerifier(string? value)
	{
		byte[]? result = null;
		value = string.IsNullOrWhiteSpace(value) ? null : value;

		if (value != null)
		{
			string[] s = value.Split([' '],2,StringSplitOptions.RemoveEmptyEntries);

			if (1 < s.Length)
				if (Common.Base32Encoding.TryGetBytes(s[1],out byte[] verifier))
					result = verifier;
		}

		return result;
	}

	/// <summary>
	/// Requires the header in the form 'A4282-01 &lt;Base32&gt;', decoding to at least 16 bytes;
	/// each Check carries the error for the part that fails.
	/// </summary>
	private byte[] ExtractNonce()
	{
		string? value = this.Request.Headers["Authorization"];

		value = string.IsNullOrWhiteSpace(value)? null: value;

		Check(value != null,"E4282-14: server response was missing authenticate header.");

		string[] s = value.Split([' '],2,StringSplitOptions.RemoveEmptyEntries);

		Check(2 == s.Length,"E4282-15: server response malformed authenticate header.");
		Check(s[0] == Scheme,"E4282-16: server response bad scheme.");

		byte[] nonce_r1 = Common.Base32Encoding.GetBytes(s[1]);

		Check(16 <= nonce_r1.Length,"E4286-03: nonce must be at least 16 bytes.");

		return nonce_r1;
	}

	/// <summary>
	/// Buffers the whole request body in memory before the certificate is parsed.
	/// </summary>
	private byte[] GetRequestContentBytes()
	{
		using MemoryStream ms = new();
		using (Stream input = this.Request.InputStream)
		{
			input.CopyTo(ms);

			return ms.ToArray();
		}
	}
}
