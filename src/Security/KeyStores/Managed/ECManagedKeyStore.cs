/*
 * Elliptic-curve key store over one curve chosen at construction. It creates, labels, imports and
 * exports keys, and runs several EC schemes on them: secret agreement, wrapping one private scalar
 * under another key's public point, DSA signing with cached verification, a certificate sequence,
 * challenge/response proofs, a two-key signature, and password-based key recovery and activation
 * steps. The key operations open a MethodContext for their duration and resolve incoming Key
 * handles to ECKeyObject through it. ImportKey reads MethodContext.Current, so it works only
 * inside such a scope. Scalar arithmetic uses FieldElement over Domain.Group, and point arithmetic
 * uses ECPoint on Domain.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Common;
using global::Serialization.BER;
using Security.Foundation;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.KeyStores;
using Security.Methods.Asymmetric;
using Security.Serialization;

namespace Security.KeyStores.Managed
{
	/// <summary>
	/// Holds two pieces of state: the curve parameters, fixed for the store's lifetime, and a cache
	/// of signature-verification results. All keys created here draw their scalars from that
	/// curve's group.
	/// </summary>
	internal class ECManagedKeyStore : KeyStore, IKeyStore, IKeyStoreImplementation, IKeyStoreInitializeLabel, IKeyStoreInitializeCatalog, IKeyStoreDiagnostics, IKeyStoreService, IKeyStoreSecret, IKeyStoreLoad, IKeyStoreTrust, IKeyStoreAttributes, IKeyStoreEncryption, IKeyStoreInfo, IKeyStorePassword, IPasswordStore, IDSASigner, IHCDCSPS, IECIC, IAP2
	{
		/// <summary>
		/// Assigned once in the constructor. CreateNewKey, DeriveKeyFromData and the hash helpers
		/// all read it, so keys from one store share a curve. Some protocol methods use a key's own
		/// Domain instead, which is the same curve only for keys that came from this store.
		/// </summary>
		private readonly ECDomainParameters _domain;
        /// <summary>
        /// Shared by DSAVerify and the byte-signature VerifySignature. Entries are keyed by the key
        /// ID plus the message and signature bytes, so repeating a verification skips the curve
        /// arithmetic. Both true and false results are stored.
        /// </summary>
        private readonly SignatureCache _signaturecache;
        public ECDomainParameters Domain { get { return _domain; } }

		public ECManagedKeyStore ()
			: base ()
		{
			// The curve name is fixed here. Nothing in this class replaces _domain afterwards.
			_domain = ECDomainParameters.Create ( "P256" );
            _signaturecache = new SignatureCache ();
		}

		#region IKeyStore

		#region IKeyStoreImplementation

		/// <summary>
		/// Makes a fresh random key with no label. Unlike CreateStatic, it does not set
		/// IsPersisted.
		/// </summary>
		public Key CreateEphemeral ()
		{
			using ( new MethodContext ( this ) )
			{
				return CreateNewKey ();
			}
		}

		/// <summary>
		/// Returns the existing key when the label is already bound, so repeated calls with one
		/// label give the same key. If the label is held by a non-EC key object, ValidateKeyObject
		/// throws instead.
		/// </summary>
		public Key CreateStatic ( string label )
		{
			using ( new MethodContext ( this ) )
			{
				// force to create only 1 static key by label.
				if ( !TryFindByLabel ( label, out ECKeyObject seo ) )
				{
					// IsPersisted is set before the label is added, so the new object is marked
					// for persistence when it becomes findable by label.
					seo = CreateNewKey ();
					seo.IsPersisted = true;
					seo.AddLabel ( label );
				}
				return seo;
			}
		}

		public Key CalculateSecret ( Key selfin, Key peerin )
		{
			using ( MethodContext mc = new MethodContext ( this ) )
			{
				mc.TranslateKey ( selfin, out ECKeyObject seoself );
				mc.TranslateKey ( peerin, out ECKeyObject seopeer );
                // Diffie-Hellman step: with own scalar a and peer point B = bG, aB = abG. The peer
                // computes bA and reaches the same point, so both sides get the same x coordinate.
                ECPoint p = seoself.Private.ToBigInteger () * seopeer.Public;
                // 'secret' is big number by itself, save as key will loss some bits.
                byte[] k = Domain.E2H ( (BigInteger)p.X );
                // protected-key-store will filter by key-id, as such that every peer cannot see
                // the truly shared-secret. Furthermore, no label to be saved so that only session
                // creator can get this object.
                return new ECKeyObject ( this, DeriveKeyFromData ( k ) );
			}
		}

        /// <summary>
        /// Returns a 32-byte SHA-256 digest of the key's encoded private scalar. A non-null tweak
        /// is placed in front of the scalar bytes, so different tweaks give different session keys
        /// from the same secret.
        /// </summary>
        public byte[] DeriveSessionKey ( Key sephin, byte[] tweak )
        {
            using ( MethodContext mc = new MethodContext ( this ) )
            {
                mc.TranslateKey ( sephin, out ECKeyObject seo );
                // Keys that carry only a public point are rejected here, before any hashing.
                if ( seo == null || !seo.HasPrivate )
                {
                    throw new ArgumentException ( "E2625-25: key-store invalid shared-secret parameter." );
                }
                byte[] bll = seo.Private.EncodeOctetString ();
                if ( tweak != null )
                {
                    return tweak.Concat ( bll ).ToSHA256 ();
                }
                else
                {
                    return bll.ToSHA256 ();
                }
            }
        }

        /// <summary>
        /// Wraps the private scalar of xin so that only the holder of ain's private scalar can
        /// recover it. The output is R, a fresh public point, and C = x*k, where k is derived from
        /// r*A. DecryptKey recomputes the same k from a*R, since r*aG = a*rG.
        /// </summary>
        public void EncryptKey ( Key xin, Key ain, out byte[] rout, out byte[] cout )
		{
			using ( MethodContext mc = new MethodContext ( this ) )
			{
				ECKeyObject r = CreateNewKey ();
                // Only r's public point leaves this method, through rout. The private scalar r is
                // not returned.
                r.IsTemporary = true;
				mc.TranslateKey ( xin, out ECKeyObject x );
				mc.TranslateKey ( ain, out ECKeyObject a );

				// (r,R)=random;
				// W=rA; W'=Compress(W); k=H(W');
				ECPoint w = r.Private.ToBigInteger () * a.Public;
				// The uncompressed encoding of W is hashed. DecryptKey must hash the same encoding
				// to reach the same k.
				BigInteger k = Domain.H2E ( w.Compress ( false ) );
				// C = k x
				FieldElement c = x.Private * k;

                // R is sent uncompressed. DecryptKey decodes it with ECPoint.Uncompress.
                rout = r.Public.Compress ( false );
				cout = c.EncodeOctetString ();
				// cipher's public key is transient object.
            }
		}

		/// <summary>
		/// Inverse of EncryptKey. It computes W = aR, k = Domain.H2E(W uncompressed), and then x =
		/// C * k^-1 in the group. The recovered scalar becomes a new key object that is not marked
		/// persisted.
		/// </summary>
		public Key DecryptKey ( Key ain, byte[] rin, byte[] cin )
		{
			using ( MethodContext mc = new MethodContext ( this ) )
			{
				mc.TranslateKey ( ain, out ECKeyObject a );
                // The point is decoded on the key's own Domain, but k below is derived through
                // this store's Domain.
                ECPoint r = ECPoint.Uncompress ( a.Domain, rin );

				// W = aR; K = H(W');
				ECPoint w = a.Private.ToBigInteger () * r;
				BigInteger k = Domain.H2E ( w.Compress ( false ) );

				// X = C/k = C * modularinverse .
				FieldElement km = new FieldElement ( Domain.Group, k ).modularInverse ();
				BigInteger c = cin.DecodeOctetString ();
				FieldElement x = km * c;

                // decryption creates a 'session' key so it's not persisted.
                return new ECKeyObject ( this, x );
			}
		}

		/// <summary>
		/// Lookup by key identifier. A missing key throws a plain Exception, whereas OpenStatic
		/// returns null for a missing label.
		/// </summary>
		public Key Open ( byte[] keyid )
		{
			using ( new MethodContext ( this ) )
			{
				if ( TryFindByKeyIdentifier ( keyid, out ECKeyObject seo ) )
				{
					return seo;
				}
				throw new Exception ( "key not found." );
			}
		}

		/// <summary>
		/// Returns null when no key carries the label. A label held by an object of another key
		/// type still throws inside ValidateKeyObject.
		/// </summary>
		public Key OpenStatic ( string label )
		{
			ECKeyObject so;
			using ( new MethodContext ( this ) )
			{
				TryFindByLabel ( label, out so );
			}
			return ( so == null ) ? null : so;
        }

        /// <summary>
        /// Accepts raw bytes or a Key, whose RawData is used. Both are passed to MImportKey with a
        /// null first argument. Any other argument type throws ArgumentException naming the
        /// argument.
        /// </summary>
        public Key LoadKey ( object argument )
        {
            using ( new MethodContext ( this ) )
            {
                if ( argument is byte [] baimport )
                {
                    return MImportKey ( null, baimport );
                }
                if ( argument is Key keyin )
                {
                    // here create key context (identity) for caller.
                    return MImportKey ( null, keyin.RawData );
                }
                throw new ArgumentException ( "E2142-01: cannot import key from [" + argument + "]." );
            }
        }

        /// <summary>
        /// Same path as LoadKey with a Key argument.
        /// </summary>
        public Key Import ( Key hkey )
        {
            return LoadKey ( hkey );
        }
        /// <summary>
        /// Only the public point is ever written out. A null format means compressed;
        /// UncompressedECPublicKey and CompressedECPublicKey select the encoding, and any other
        /// format throws. The export permission flag is not read here.
        /// </summary>
        public byte[] Export ( Key key, object format )
		{
			using ( MethodContext mc = new MethodContext ( this ) )
			{
				mc.TranslateKey ( key, out ECKeyObject v );
				// without exportable flag, only public key is exported.
				format = format ?? new CompressedECPublicKey ();
				if ( format is UncompressedECPublicKey )
				{
					return v.Public.Compress ( false );
				}

				if ( format is CompressedECPublicKey )
				{
					return v.Public.Compress ( true );
				}
				throw new ArgumentException ( "[ECManagedKeyStore] format " + format + " is not supported." );
			}
		}

		public void Delete ( Key key )
		{
			using ( MethodContext mc = new MethodContext ( this ) )
			{
				mc.TranslateKey ( key, out ECKeyObject seo );
				// Removal is delegated to the key object itself.
				seo.Delete ();
			}
		}

		public void SetExportable ( Key key, bool exportable )
		{
			using ( MethodContext mc = new MethodContext ( this ) )
			{
				mc.TranslateKey ( key, out ECKeyObject seo );
				// Maps the bool onto the two permission values. IsExportable reports true only for
				// Allowed.
				seo.SetExportAllowed ( exportable ? KeyExportPermission.Allowed : KeyExportPermission.NotAllowed );
			}
		}

		public bool IsExportable ( Key key )
		{
			using ( MethodContext mc = new MethodContext ( this ) )
			{
				mc.TranslateKey ( key, out ECKeyObject seo );
				return seo.ExportPermission == KeyExportPermission.Allowed;
			}
		}

		public bool IsPersisted ( Key key )
		{
			using ( MethodContext mc = new MethodContext ( this ) )
			{
				mc.TranslateKey ( key, out ECKeyObject seo );
				return seo.IsPersisted;
			}
		}

		#endregion

		#region IKeyStoreLabel

		public void Save ( Key kin, string label )
		{
			using ( MethodContext mc = new MethodContext ( this ) )
			{
				mc.TranslateKey ( kin, out ECKeyObject seo );
				// Adds the label to the object. TryFindByLabel and CreateStatic can then find the
				// key by it.
				seo.AddLabel ( label );
			}
		}

		public bool HasLabel ( Key kin, string label )
		{
			using ( MethodContext mc = new MethodContext ( this ) )
			{
				mc.TranslateKey ( kin, out ECKeyObject seo );
				return seo.HasLabel ( label );
			}
		}

		public void RemoveLabel ( Key kin, string label )
		{
			using ( MethodContext mc = new MethodContext ( this ) )
			{
				mc.TranslateKey ( kin, out ECKeyObject seo );
				throw new NotImplementedException ( "R4083-11: TODO: ECManagedKeyStore.RemoveLabel is not implemented." );
			}
		}

		#endregion

		#region IKeyStoreTrust

		public bool IsTrusted ( Key kin )
		{
			using ( MethodContext mc = new MethodContext ( this ) )
			{
				mc.TranslateKey ( kin, out ECKeyObject seo );
				return seo.IsTrusted;
			}
		}

		public void SetTrusted ( Key kin, bool trusted )
		{
			using ( MethodContext mc = new MethodContext ( this ) )
			{
				mc.TranslateKey ( kin, out ECKeyObject seo );
				seo.IsTrusted = trusted;
			}
		}

		#endregion

		#region IKeyStoreAttributes

		public byte[] GetKeyAttribute ( Key kin, KeyAttribute attr )
		{
			using ( MethodContext mc = new MethodContext ( this ) )
			{
				mc.TranslateKey ( kin, out ECKeyObject seo );
				// The enum value is used as the integer attribute index. GetKeyAttribute and
				// SetKeyAttribute address the same slot for the same KeyAttribute.
				return seo.GetAttribute ( (int)attr );
			}
		}

		public void SetKeyAttribute ( Key kin, KeyAttribute attr, byte[] value )
		{
			using ( MethodContext mc = new MethodContext ( this ) )
			{
				mc.TranslateKey ( kin, out ECKeyObject seo );
				seo.SetAttribute ( (int)attr, value );
			}
		}

		#endregion

		#region find-out function

		/// <summary>
		/// Gives false with a null result when no key has the label. Throws when a key with the
		/// label is not an ECKeyObject.
		/// </summary>
		private bool TryFindByLabel ( string label, out ECKeyObject seo )
		{
			// find out all matching items.
			return ValidateKeyObject ( GetKeyObjectByLabel ( label ), out seo );
        }

        private bool TryFindByKeyIdentifier ( byte[] keyid, out ECKeyObject seo )
		{
			return ValidateKeyObject ( GetKeyObjectByKeyIdentifier ( keyid ), out seo );
		}

		/// <summary>
		/// Three cases: an EC key object is returned with true, null gives false, and any other
		/// KeyObject type throws. This keeps mixed key types from being used as EC keys.
		/// </summary>
		private static bool ValidateKeyObject ( KeyObject existing, out ECKeyObject seo )
        {
            if ( existing is ECKeyObject seotemp )
            {
                seo = seotemp;
            }
            else if ( existing != null )
            {
                throw new Exception ( "incompatible key object." );
            }
            else
            {
                seo = null;
            }
            return seo != null;
        }

        #endregion

        #region internal helper

        // this is a new key object with random private key.
        private ECKeyObject CreateNewKey ()
		{
			// The private scalar is drawn from RandomSource within the range bounded by 1 and
			// Domain.Group.P. The public point follows from that scalar inside ECKeyObject.
			return new ECKeyObject ( this, RandomSource.GetRandomInRange ( 1, Domain.Group.P ) );
		}

		/// <summary>
		/// Uses MethodContext.Current rather than a passed context, so it must run inside a using
		/// MethodContext block. Every caller in this class opens one first.
		/// </summary>
		private ECKeyObject ImportKey ( Key key )
		{
			MethodContext.Current.TranslateKey ( key, out ECKeyObject seo );
			return seo;
		}

		/// <summary>
		/// Reads the key's RawData as an encoded point on the given domain. No private part is
		/// involved.
		/// </summary>
		private ECPoint ImportPoint ( ECDomainParameters domain, Key key )
		{
			return ECPoint.Uncompress ( domain, key.RawData );
		}

		/// <summary>
		/// Private keys are unprotected first when a PrivacyProtection is set. They are then parsed
		/// as an RFC 5915 EC private key, and the decoded scalar becomes the key. Any other input
		/// is read as an encoded public point on this store's Domain.
		/// </summary>
		protected override KeyObject OImportKey ( object what, byte [] rawdata )
		{
			if ( what is IAsymmetricPrivateKey )
			{
				if ( PrivacyProtection != null )
				{
					try
					{
						rawdata = PrivacyProtection.UnProtect ( rawdata );
					}
					catch ( Exception ex )
					{
						// Any failure from UnProtect, such as wrong protection data, is rethrown
						// as KeyStoreProtectionException with the original as inner exception.
						throw new KeyStoreProtectionException ( "E3464-10: failed to decrypt protected key store data.", ex );
					}
				}
				// The curve identifier is discarded, so the scalar is always placed on this
				// store's curve, whatever curve the encoding names.
				byte[] s = Rfc5915Encoding.DecodePrivateKey ( rawdata, out ObjectIdentifier _ );
				return new ECKeyObject ( this, s.DecodeOctetString () );
			}
			ECPoint p = ECPoint.Uncompress ( Domain, rawdata );
			return new ECKeyObject ( this, p );
		}

		/// <summary>
		/// Deterministically maps data to a scalar strictly between 0 and Domain.Group.P. It hashes
		/// with SHA-256 and converts the digest with HashToInteger. When the result is out of
		/// range, it hashes the previous digest and tries again. Equal inputs therefore always give
		/// equal keys.
		/// </summary>
		private BigInteger DeriveKeyFromData ( byte[] data )
		{
			byte [] hash;
			BigInteger key;
			while ( true )
			{
				hash = DigestFactory.CreateSHA256 ().ComputeHash ( data );
				key = Domain.HashToInteger ( hash );
				if ( key.CompareTo ( 0 ) > 0 && key.CompareTo ( Domain.Group.P ) < 0 )
				{
					break;
				}
				// A retry hashes twice. If hash1 = SHA256(data) is rejected, data becomes
				// SHA256(hash1), and the next round tests SHA256(SHA256(hash1)).
				data = DigestFactory.CreateSHA256 ().ComputeHash ( hash );
			}
			return key;
		}

		#endregion

		#region DSA interface

		public void DSASign ( byte[] m, Key key, out byte[] rout, out byte[] sout )
		{
			using ( MethodContext mc = new MethodContext ( this ) )
			{
				mc.TranslateKey ( key, out ECKeyObject skey );
				// The signature is made on this store's Domain with the key's private scalar. r
				// and s come back as separate byte arrays.
				DSASignCore.Sign ( m, Domain, skey.Private, out rout, out sout );
			}
		}

        /// <summary>
        /// The cache lookup runs before the key is translated, so a cached verdict for the same key
        /// ID, message, r and s is returned without touching the key. On a miss the verdict is
        /// computed and stored, whether valid or not.
        /// </summary>
        public bool DSAVerify ( byte[] m, Key key, byte[] rin, byte[] sin )
        {
            bool v;
            using ( MethodContext mc = new MethodContext ( this ) )
            {
                if ( !_signaturecache.TryGetValidationResult ( out v, key.ID, m, rin, sin ) )
                {
                    mc.TranslateKey ( key, out ECKeyObject pkey );
                    v = DSASignCore.Verify ( m, pkey.Public, rin, sin );
                    _signaturecache.SetValidationResult ( v, key.ID, m, rin, sin );
                }
            }
            return v;
        }

        #endregion

        #region IKeyStoreAP2

        #region certificate writer

        /// <summary>
        /// A: issuer public key.
        /// </summary>
        public Key LoadCertificate ( Key issuerin, byte[] gammain, byte[] data )
        {
            using ( new MethodContext ( this ) )
            {
                // Builds a public point from the issuer point A, the gamma point B and a scalar t
                // = Domain.H2E(data), as h = tB + A. With B = C + R from BeginCertificate, in
                // scalar terms this is t(c + r) + a. The point is added through MergeKeyObject.
                var A = ImportKey ( issuerin );
                BigInteger t0 = Domain.H2E ( data );
                FieldElement t = new FieldElement ( Domain.Group, t0 );

                // B' = tB
                ECPoint B = ECPoint.Uncompress ( Domain, gammain );
                ECPoint B1 = t * B;

                // h = B' + A
                ECPoint h = B1 + A.Public;
                return MergeKeyObject ( new ECKeyObject ( this, h ) );
            }
        }

		public void BeginCertificate ( Key ccin, out Key gammaout, out Key kout )
        {
            using ( new MethodContext ( this ) )
            {
                // The result B = C + R stands for the scalar c + r, where r is a fresh random key.
                // r is returned as kout so the caller keeps its private part; B goes out as a
                // point-only key.
                ECKeyObject C = ImportKey ( ccin );
                var r = CreateNewKey ();
                // Only the caller receives r, through kout, so the store marks it temporary.
                r.IsTemporary = true;
                ECPoint B = C.Public + r.Public;
                kout = r;
                gammaout = new ECKeyObject ( this, B );
            }
        }

        /// <summary>
        /// Computes s = e*k + c in the group, where e = Domain.H2E(data), k comes from kin and c
        /// from cain. The result is returned as an encoded scalar.
        /// </summary>
        public byte[] IssueCertificate ( byte[] data, Key kin, Key cain )
        {
            using ( new MethodContext ( this ) )
            {
                var k = ImportKey ( kin );
                var C = ImportKey ( cain );
                BigInteger e = Domain.H2E ( data );
                FieldElement a = new FieldElement ( Domain.Group, e );
                FieldElement s = a * k.Private + C.Private;
                return s.EncodeOctetString ();
            }
        }

        /// <summary>
        /// Forms the scalar Y = h*c + s, where h = Domain.H2GE(data), c is ccin's private scalar
        /// and s is the value from IssueCertificate. Y becomes a persisted private key passed
        /// through MergeKeyObject.
        /// </summary>
        public Key ReceiveCertificate ( byte[] data, Key ccin, byte[] sin )
        {
            using ( new MethodContext ( this ) )
            {
                var C = ImportKey ( ccin );
                FieldElement h = Domain.H2GE ( data );
                BigInteger e = sin.DecodeOctetString ();
                FieldElement Y = new FieldElement ( Domain.Group, (BigInteger)( h * C.Private + e ) );
                var y = new ECKeyObject ( this, Y )
                {
                    IsPersisted = true
                };
                return MergeKeyObject ( y );
            }
        }

        /// <summary>
        /// Signs data with Y's private scalar on Y's own domain. The result is the plain byte
        /// concatenation r || s, which VerifySignature splits at the midpoint.
        /// </summary>
        public byte[] AcceptCertificate ( byte[] data, Key kin )
        {
            using ( new MethodContext ( this ) )
            {
                var Y = ImportKey ( kin );
                // sign using Y, an ad-hoc certificate signing scheme.
                DSASignCore.Sign ( data, Y.Domain, Y.Private, out byte[] r, out byte[] s );
                return r.Concat ( s );
            }
        }

        /// <summary>
        /// Expects the r || s layout from AcceptCertificate and splits at half the length. For a
        /// 65-byte input, w = 32: r is bytes 0–31, s is bytes 32–63, and the last byte is not read.
        /// The cache key uses the whole signature array.
        /// </summary>
        public bool VerifySignature ( byte[] data, Key kin, byte[] signature )
        {
            bool valid;
            using ( new MethodContext ( this ) )
            {
                if ( !_signaturecache.TryGetValidationResult ( out valid, kin.ID, data, signature ) )
                {
                    var X = ImportKey ( kin );
                    int w = signature.Length / 2;
                    byte[] r = signature.Extract ( 0, w );
                    byte[] s = signature.Extract ( w, w );
                    valid = DSASignCore.Verify ( data, X.Public, r, s );
                    _signaturecache.SetValidationResult ( valid, kin.ID, data, signature );
                }
            }
            return valid;
        }

        #endregion

        #region challenge/response

        /// <summary>
        /// Created here: s0 = c0 + r1x + r2x(Y1 + Y2) (1)
        /// </summary>
        public byte[] CreateChallenge ( Key r1in, Key cin, byte[] data, Key r2in )
        {
            using ( new MethodContext ( this ) )
            {
                // c must hold a private scalar and r2 must hold both parts. R1 is used only as a
                // point.
                var c = ImportKey ( cin );
                var r2 = ImportKey ( r2in );

                if ( !c.HasPrivate )
                {
                    throw new KeyStorePrivateKeyException ( "store [" + this + "] key " + c.KeyID.To20String () + " private missing." );
                }

                ECPoint r1 = ImportPoint ( c.Domain, r1in );
                BigInteger c0 = Domain.H2E ( data );
                // Computes s0 = c0 + x(R1) + x(R2)(c + r2) as an unreduced BigInteger. It is then
                // wrapped as a FieldElement of c's group for encoding.
                BigInteger s0 = c0 + (BigInteger)r1.X + (BigInteger)r2.Public.X * ( c.Private.ToBigInteger () + r2.Private.ToBigInteger () );

                return new FieldElement ( c.Domain.Group, s0 ).EncodeOctetString ();
            }
        }

        /// <summary>
        /// Checked here: s0 = c0 + r1x + r2x(Y1 + Y2) (2)
        /// V = (c0 + r1x)G + r2x*X + r2x*R2
        /// </summary>
        public bool VerifyChallenge ( Key r1in, Key r2in, Key cin, byte[] data, byte[] s2 )
        {
            using ( new MethodContext ( this ) )
            {
                // Checks the CreateChallenge relation on the public side. Because C = cG and R2 =
                // r2*G, the point V = (c0 + x1)G + x2*C + x2*R2 equals s2*G exactly when s2 = c0 +
                // x1 + x2(c + r2).
                var c = ImportKey ( cin );
                ECPoint G = c.Domain.G;
                ECPoint r1 = ImportPoint ( c.Domain, r1in );
                ECPoint r2 = ImportPoint ( c.Domain, r2in );
                // Despite its name, this holds c0 = Domain.H2E(data), the same term
                // CreateChallenge adds first.
                BigInteger s0 = Domain.H2E ( data );

                ECPoint V = ( s0 + (BigInteger)r1.X ) * G + (BigInteger)r2.X * c.Public + (BigInteger)r2.X * r2;
                BigInteger s2d = s2.DecodeOctetString ();
                // A mismatch throws rather than returning false, so callers only ever see true.
                if ( V != s2d * G )
                {
                    throw new Exception ( "challenge signature is invalid." );
                }
                return true;
            }
        }

        /// <summary>
        /// Created here: s = c1 + s2 + rX2 + r1x(Y0 + Y1)
        /// </summary>
        public byte[] CreateResponse ( Key r1in, Key r2in, Key cin, byte[] data, byte[] s2in )
        {
            using ( new MethodContext ( this ) )
            {
                // Computes s = c1 + s2 + x(R2) + x(R1)(c + r1), where c1 = Domain.H2E(data). Here
                // r1 needs its private part, while R2 is used only as a point decoded from its raw
                // data.
                var c = ImportKey ( cin );
                var r1 = ImportKey ( r1in );
                ECPoint r2 = ECPoint.Uncompress ( c.Domain, r2in.RawData );

                BigInteger c1 = Domain.H2E ( data );
                BigInteger si = s2in.DecodeOctetString ();
                BigInteger s = c1 + si + (BigInteger)r2.X + (BigInteger)r1.Public.X * ( c.Private.ToBigInteger () + r1.Private.ToBigInteger () );
                return new FieldElement ( c.Domain.Group, s ).EncodeOctetString ();
            }
        }

        /// <summary>
        /// Check point here: s = c1 + s2 + rX2 + r1x(Y0 + Y1)
        /// V = (s2 + c1 + rX2)G + r1x*X + r1x*R1
        /// </summary>
        public bool VerifyResponse ( Key r1in, Key r2in, Key cin, byte[] data, byte[] s2in, byte[] s3in )
        {
            using ( new MethodContext ( this ) )
            {
                // Public-side check of CreateResponse: (s2 + c1 + x2)G + x1*C + x1*R1 equals s3*G
                // when s3 was built from the same s2, data and keys. As in VerifyChallenge,
                // failure throws.
                var c = ImportKey ( cin );
                ECPoint G = c.Domain.G;
                ECPoint r1 = ImportPoint ( c.Domain, r1in );
                ECPoint r2 = ImportPoint ( c.Domain, r2in );
                BigInteger c1 = Domain.H2E ( data );
                BigInteger s2d = s2in.DecodeOctetString ();
                BigInteger s3d = s3in.DecodeOctetString ();

                BigInteger x1 = (BigInteger)r1.X;
                BigInteger x2 = (BigInteger)r2.X;
                if ( ( s2d + c1 + x2 ) * G + x1 * c.Public + x1 * r1 != s3d * G )
                {
                    throw new Exception ( "invalid response signature" );
                }
                return true;
            }
        }

        #endregion

        #region mix key

        /// <summary>
        /// (k, ri, si): DSA w.r.t signer_public.
        /// </summary>
        public void CalculateSignature ( Key secretin, Key signerin, byte[] m, out byte[] rout, out byte[] sout )
        {
            using ( var ctx = new MethodContext ( this ) )
            {
                // ECDSA-style signing whose private key is the sum of two scalars: s = k^-1(h +
                // r*x_signer + r*x_secret). VerifySignature with both public points accepts it
                // because s^-1(h + r(x0 + x1))G = kG.
                ctx.TranslateKey ( secretin, out ECKeyObject secret );
                ctx.TranslateKey ( signerin, out ECKeyObject signer );
                ECPoint G = Domain.G;
                BigInteger n = Domain.Group.P;
                BigInteger h = Domain.H2E ( m );

                FieldElement k;
                BigInteger r;
                FieldElement s;
                while ( true )
                {
                    k = Domain.Group.GetRandom ( 1 );
                    // r is the x coordinate of kG reduced modulo n, which here is Domain.Group.P.
                    r = ( (BigInteger)k * G ).X.ToBigInteger () % n;
                    // A zero r or zero s would make a useless signature, so the loop draws a new k
                    // instead.
                    if ( r == 0 )
                    {
                        continue;
                    }
                    // s = (h + r(x0 + x1)) / k;
                    s = k.modularInverse () * ( h + ( r * signer.Private ).ToBigInteger () + ( r * secret.Private ).ToBigInteger () );
                    if ( s == 0 )
                    {
                        continue;
                    }
                    break;
                }
                // r is encoded relative to Domain.Group; s uses its own FieldElement encoding.
                rout = r.EncodeOctetString ( Domain.Group );
                sout = s.EncodeOctetString ();
            }
        }

        /// <summary>
        /// (r, s) = DSA.
        /// </summary>
        public bool VerifySignature ( Key secretin, Key signerin, byte[] m, byte[] rin, byte[] sin )
        {
            using ( var ctx = new MethodContext ( this ) )
            {
                // Verifies CalculateSignature output against the two public points. r and s
                // outside the open range (0, n) throw SecuritySignatureException before any point
                // arithmetic.
                ctx.TranslateKey ( secretin, out ECKeyObject secret );
                ctx.TranslateKey ( signerin, out ECKeyObject signer );
                ECPoint G = Domain.G;
                BigInteger n = Domain.Group.P;
                BigInteger r = rin.DecodeOctetString ();
                BigInteger s = sin.DecodeOctetString ();
                if ( r <= 0 || r >= n || s <= 0 || s >= n )
                {
                    throw new SecuritySignatureException ( "signature parameters are invalid." );
                }
                BigInteger h = Domain.H2E ( m );
                var sm = new FieldElement ( Domain.Group, s ).modularInverse ();
                // V = s^-1*h*G + s^-1*r*(X_secret + X_signer). For a valid signature this is kG,
                // so its x coordinate mod n reproduces r.
                ECPoint V = ( sm * h ) * G + ( sm * r ) * secret.Public + ( sm * r ) * signer.Public;

                return r == V.X.ToBigInteger () % n;
            }
        }

        #endregion

        #endregion

        #region IKeyStorePACE

        #region password module

        /// <summary>
        /// Builds an n-byte salt by copying a1 and folding the UTF-8 bytes of upn into it with XOR,
        /// cycling every n positions. With n = 32 and a 40-byte upn, bytes 32–39 are XORed into
        /// a[0..7] a second time. An empty upn leaves the salt equal to a1.
        /// </summary>
        private byte[] CalculatePasswordSalt ( string upn, byte[] a1, int n )
        {
            // xor upn with a1.
            byte[] a = new byte[n];
            // mapping in input domain
            for (int i = 0; i < n; i++)
            {
                a[i] = a1[i];
            }
            byte[] t = Encoding.UTF8.GetBytes ( upn );
            for (int i = 0; i < t.Length; i++)
            {
                int j = i % n;
                a[j] ^= t[i];
            }
            return a;
        }

        /// <summary>
        /// Creates a new key and outputs a = a1 || (sk xor kdf(password, salt(upn, a1))), from
        /// which LoadPasswordSecret recovers the same key.
        /// </summary>
        public Key CreatePasswordSecret ( string upn, string password, out byte[] a )
        {
            using ( new MethodContext ( this ) )
            {
                int n = Domain.LBytes;
                ECKeyObject seo = CreateNewKey ();

                byte[] a1 = new byte[n];
                RandomSource.GetBytes ( a1 );
                byte[] a2 = CalculatePasswordSalt ( upn, a1, n );
                // RFC 2898 derivation with 1000 iterations. LoadPasswordSecret must use the same
                // salt rule, count and length to get the same mask.
                byte[] a3 = DigestFactory.DeriveBytesRfc2898 ( password, a2, 1000 ).GetBytes ( n );

                // The scalar is encoded to exactly n bytes, so leading zero bytes are kept and the
                // XOR with a3 lines up byte for byte.
                byte[] sk = seo.Private.ToBigInteger ().EncodeOctetString ( n );
                byte[] ensk = new byte[n];
                for (int i = 0; i < n; i++)
                {
                    ensk[i] = (byte)( sk[i] ^ a3[i] );
                }
                a = a1.Concat ( ensk ).ToArray ();
                return seo;
            }
        }

        /// <summary>
        /// Keys written to the catalog from now on are protected with the session key derived
        /// from the given key.
        /// </summary>
        public void SetCatalogEncryptionKey ( Key key )
        {
            SetProtection ( new ProtectionFactory ( this ).CreateDefaultProtection ( key ) );
        }

        /// <summary>
        /// Reverses CreatePasswordSecret: (sk XOR a3) XOR a3 = sk. A wrong password or upn still
        /// produces a key, just a different scalar; nothing here detects the mismatch.
        /// </summary>
        public Key LoadPasswordSecret ( string upn, string password, byte[] a )
        {
            using ( new MethodContext ( this ) )
            {
                int n = Domain.LBytes;

                // get a1.
                byte[] a1 = a.Extract ( 0, n );
                // get the encipherd sk.
                byte[] ensk = a.Extract ( n, n );
                // xor upn with a1;
                byte[] a2 = CalculatePasswordSalt ( upn, a1, n );

                // get a3 = kdf( pwr, a2 ).
                byte[] a3 = DigestFactory.DeriveBytesRfc2898 ( password, a2, 1000 ).GetBytes ( n );

                // calculate a4.
                byte[] a4 = new byte[n];
                for (int i = 0; i < n; i++)
                {
                    a4[i] = (byte)( ensk[i] ^ a3[i] );
                }
                return new ECKeyObject ( this, a4.DecodeOctetString () );
            }
        }

        private FieldElement DeriveAC ( string ac )
        {
            // Upper-casing makes the code case-insensitive: "ab12" and "AB12" map to the same
            // scalar. The result then goes through Domain.H and HashToInteger.
            ac = ac.ToUpper ();
            byte[] ha = Domain.H ( ac );
            BigInteger bi = Domain.HashToInteger ( ha );
            return new FieldElement ( Domain.Group, bi );
        }

        /// <summary>
        /// Decodes ph1 as a scalar and returns the x coordinate of ph1*G as an integer.
        /// </summary>
        private BigInteger DeriveVerificationValue ( byte[] ph1 )
        {
            return ( ph1.DecodeOctetString () * Domain.G ).X;
        }

        #endregion

        #region PACE Phase-1

        /// <summary>
        /// Sends H = tG for a fresh random t, and w = x(s*t*C) * h, where s is sephin's scalar, C
        /// is cin's point and h is the value derived from ph1.
        /// </summary>
        public void BeginPasswordActivation ( byte[] ph1, Key cin, Key sephin, out byte[] rout, out byte[] sout )
        {
            using ( MethodContext mc = new MethodContext ( this ) )
            {
                ECPoint G = Domain.G;
                mc.TranslateKey ( sephin, out ECKeyObject seo );
                mc.TranslateKey ( cin, out ECKeyObject c );

                ECPoint C = c.Public;
                BigInteger h = DeriveVerificationValue ( ph1 );
                BigInteger t = Domain.Group.GetRandom ( 1 );
                ECPoint H = t * G;
                BigInteger w = ( seo.Private * t * C ).X.ToBigInteger () * h;

                rout = H.Compress ( false );
                sout = new FieldElement ( Domain.Group, w ).EncodeOctetString ();
            }
        }

        /// <summary>
        /// The receiver computes Q = (c*s)H = c*s*t*G, the same point as s*t*C when C = cG. So x(Q)
        /// matches, and w * x(Q)^-1 recovers h as a persisted private key.
        /// </summary>
        public Key DecryptPasswordActivation ( Key cin, Key sephin, byte[] rin, byte[] sin )
        {
            using ( MethodContext mc = new MethodContext ( this ) )
            {
                mc.TranslateKey ( cin, out ECKeyObject jce );
                mc.TranslateKey ( sephin, out ECKeyObject seo );
                ECPoint H = ECPoint.Uncompress ( Domain, rin );
                BigInteger di = sin.DecodeOctetString ();

                ECPoint Q = ( jce.Private * seo.Private ) * H;

                BigInteger g = (BigInteger)( new FieldElement ( jce.Domain.Group, (BigInteger)Q.X ).modularInverse () * di );
                return new ECKeyObject ( this, g )
                {
                    IsPersisted = true
                };
            }
        }


        /// <summary>
        /// Computes x = c2 * x(a*C1)^-1, where a is keyin's scalar, and returns x as a persisted
        /// private key.
        /// </summary>
        public Key Decrypt(Key keyin,byte[] c1,byte[] c2)
        {
            using (MethodContext mc=new MethodContext(this))
            {
                mc.TranslateKey(keyin,out ECKeyObject keyo);
                ECPoint c1p=ECPoint.Uncompress(Domain,c1);
                FieldElement xi=new FieldElement(Domain.Group,(BigInteger)(keyo.Private.ToBigInteger()*c1p).X);
                FieldElement xdi=xi.modularInverse();
                BigInteger di=BigIntegerEncoding.DecodeOctetString(c2);
                FieldElement x=xdi*di;
                var key = new ECKeyObject(this, x)
                {
                    IsPersisted = true
                };
                return key;
            }
        }

        #endregion

        #region PACE Phase-2

        /// <summary>
        /// Outputs Z = ((AC + s) * h)G. AC is the scalar from the uppercased code, s is sephin's
        /// scalar and h is the value derived from ph1.
        /// </summary>
        public void ContinuePasswordActivation ( byte[] ph1, Key cin, Key sephin, string ac, out byte[] rout )
        {
            using ( MethodContext mc = new MethodContext ( this ) )
            {
                ECPoint G = Domain.G;
                mc.TranslateKey ( cin, out ECKeyObject c );
                mc.TranslateKey ( sephin, out ECKeyObject seo );

                FieldElement acf = DeriveAC ( ac );
                BigInteger h = DeriveVerificationValue ( ph1 );
                ECPoint Z = ( (BigInteger)( ( acf + seo.Private ) * h ) * G );
                rout = Z.Compress ( false );
            }
        }

        /// <summary>
        /// Recomputes (AC + scalar of sephin) times keyin's public point and compares it with the
        /// supplied point. When keyin's point is hG and sephin matches the one used in
        /// ContinuePasswordActivation, this equals Z.
        /// </summary>
        public bool VerifyPasswordActivation ( Key cin, Key keyin, Key sephin, string ac, byte[] ver )
        {
            using ( MethodContext mc = new MethodContext ( this ) )
            {
                mc.TranslateKey ( keyin, out ECKeyObject seo );
                mc.TranslateKey ( sephin, out ECKeyObject c );
                ECPoint V = ECPoint.Uncompress ( Domain, ver );
                ECPoint Q = ( ( DeriveAC ( ac ).ToBigInteger () + c.Private.ToBigInteger () ) * seo.Public );
                return V == Q;
            }
        }
        #endregion

        #region PACE 3

        /// <summary>
        /// Outputs T = tG and sigma = t^-1(s*x(T) + t*x(S)), where S = (s + t)Q. Here s comes from
        /// ph1, Q is qin's public point and t is fresh randomness.
        /// </summary>
        public void CreatePasswordVerifier ( byte[] ph1, Key qin, Key sephin, out byte[] rout, out byte[] sout )
        {
            using ( MethodContext mc = new MethodContext ( this ) )
            {
                ECPoint G = Domain.G;

                mc.TranslateKey ( qin, out ECKeyObject q );
                mc.TranslateKey ( sephin, out ECKeyObject c );

                ECPoint Q = q.Public;
                BigInteger s = DeriveVerificationValue ( ph1 );
                BigInteger t = Domain.Group.GetRandom ( 1 );
                ECPoint T = t * G;

                FieldElement tm = new FieldElement ( q.Domain.Group, t ).modularInverse ();
                ECPoint S = ( s + t ) * Q;
                BigInteger sigma = (BigInteger)( tm * ( s * T.X.ToBigInteger () + t * S.X.ToBigInteger () ) );

                rout = T.Compress ( false );
                sout = new FieldElement ( Domain.Group, sigma ).EncodeOctetString ();
            }
        }

        #endregion

        #region Login Module

        /// <summary>
        /// Computes V = c*U + c*Y and W = si^-1(x(U)*Y + x(V)*U) from cin's scalar c, the point U
        /// decoded from r, keyin's point Y and the scalar s. It returns true only when W equals U.
        /// </summary>
        public bool VerifyPasswordLogin ( Key cin, Key keyin, byte[] r, byte[] s )
        {
            using ( MethodContext mc = new MethodContext ( this ) )
            {
                mc.TranslateKey ( cin, out ECKeyObject c );
                mc.TranslateKey ( keyin, out ECKeyObject d );
                ECPoint U, Y;
                ECPoint V, W;
                BigInteger si;

                Y = d.Public;
                U = ECPoint.Uncompress ( Domain, r );
                si = s.DecodeOctetString ();

                V = c.Private.ToBigInteger () * U + c.Private.ToBigInteger () * Y;
                W = (BigInteger)U.X * Y + (BigInteger)V.X * U;
                W = (BigInteger)new FieldElement ( c.Domain.Group, si ).modularInverse () * W;

                return W == U;
            }
        }

        /// <summary>
        /// The value derived from ph1, the x coordinate of ph1*G, becomes the private scalar of a
        /// new key that is not marked persisted.
        /// </summary>
        public Key ComputePasswordVerificationKey ( Key c, byte[] ph1 )
        {
            using ( new MethodContext ( this ) )
            {
                BigInteger ph1so = DeriveVerificationValue ( ph1 );
                return new ECKeyObject ( this, ph1so );
            }
        }
        #endregion

        #endregion

        #endregion
    }
}
