using System;
using System.Linq;
using Common;
using Security.Interfaces;
using Security.Interfaces.Authentication;
using Security.Interfaces.KeyStores;
using Security.Methods.Symmetric;
using Security.Protection;

namespace Security
{
	/// <summary>
	/// Encryption factory class.
	/// </summary>
	public class ProtectionFactory
	{
		private readonly IServiceProvider _sp;

		/// <summary>
		/// Constructs the <see cref="ProtectionFactory">protection factory</see>.
		/// </summary>
		/// <param name="sp">Service provider collection.</param>
		public ProtectionFactory(IServiceProvider sp)
		{
			_sp = sp ?? throw new ArgumentNullException();
		}

		/// <summary>
		/// Create the default <see cref="ISecurityProtocolProtection">protection object</see> using the key. Use this method whenever
		/// <see cref="IKeyStoreSecret.DeriveSessionKey">key store</see> derived key is already available.
		/// </summary>
		/// <param name="key">The <see cref="Key">key bank entry</see> that is encoded.</param>
		/// <param name="selector">The selector that indicates cryptographic protection that is being requested.</param>
		/// <returns>The <see cref="ISecurityProtocolProtection">protocol protection instance</see>.</returns>
		public ISecurityProtocolProtection CreateDefaultProtection(Key key, object selector = null)
		{
			ISecurityProtocolProtectionSetup protection = SelectProtocolProtection(selector);

			// The tweak is null here, so this key matches CreateProtocolProtection called with the
			// same key and no tweak.
			byte[] derivedkey = _sp.GetService<IKeyStoreSecret>().DeriveSessionKey(key, null);

			protection.SetKey(derivedkey);

			return protection;
		}

		/// <summary>
		/// Create a  <see cref="ISecurityProtocolProtection">protocol protection object</see> using the key derived from <see cref="IAuthenticationContext2">authentication contex</see>.
		/// </summary>
		/// <param name="argument">The argument for creating <see cref="ISecurityProtocolProtection">protection</see>. It can be authentication context, key or terminal.</param>
		/// <param name="selector">The selector that indicates cryptographic protection that is being requested.</param>
		/// <param name="tweak">The tweak that is used to derive the encryption key.</param>
		/// <returns>The <see cref="ISecurityProtocolProtection">protocol protection instance</see>.</returns>
		public ISecurityProtocolProtection CreateProtocolProtection(object argument, object selector = null, byte[] tweak = null)
		{
			ISecurityProtocolProtectionSetup protection = SelectProtocolProtection(selector);

			// The loop only repeats when a terminal is unwrapped into its "Secret" result, which
			// is then handled by the branches above.
			while(true)
			{
				if (argument is IAuthenticationContext2)
				{
					// The context must be non-null and ready before a key is derived from it.
					ValidateAuthenticationContext((IAuthenticationContext2)argument);

					protection.SetKey(((IAuthenticationContext2)argument).DeriveKey(tweak));
				}
				else
				if (argument is Key)
				{
					byte[] derivedkey = _sp.GetService<IKeyStoreSecret>().DeriveSessionKey((Key)argument, tweak);

					protection.SetKey(derivedkey);
				}
				else
				if (argument is ISecurityProtocolTerminal)
				{
					// If a terminal yields another terminal, unwrapping continues; a terminal that
					// keeps returning itself would loop forever.
					argument = ((ISecurityProtocolTerminal)argument).GetResult("Secret");

					continue;
				}
				else
				if (argument != null)
				{
					throw new ArgumentException("E3452-15: unable to derive protocol protection from ["+argument+"].");
				}
				else
				{
					// Null is reported apart from an unknown type, so the caller sees which
					// mistake was made.
					throw new ArgumentException("E3452-16: protocol protection argument required.");
				}

				break;
			}

			return protection;
		}

		/// <summary>
		/// Create a  <see cref="ISecurityStreamProtection">stream protection object</see> using the key derived from <see cref="IAuthenticationContext2">authentication contex</see>.
		/// </summary>
		/// <param name="ac">The authentication context.</param>
		/// <returns>The <see cref="ISecurityStreamProtection">stream protection instance</see>.</returns>
		public ISecurityStreamProtection CreateStreamProtection(IAuthenticationContext2 ac)
		{
			ValidateAuthenticationContext(ac);

			// Stream protection always uses the default method, AES-GCM.
			ISecurityStreamProtectionSetup protection = SelectStreamProtection(null);

			protection.SetKey(ac.DeriveKey(null));

			return protection;
		}

		/// <summary>
		/// Select a protocol protection scheme.
		/// </summary>
		/// <param name="selector">The selector that indicates cryptographic protection that is being requested.</param>
		/// <returns>The <see cref="ISecurityProtocolProtection">protocol protection selector</see>.</returns>
		public static ISecurityProtocolProtectionSetup SelectProtocolProtection(object selector = null)
		{
			// Throws InvalidCastException if the selected object does not implement the protocol
			// setup interface.
			return (ISecurityProtocolProtectionSetup)CreateFromSelector(selector);
		}

		/// <summary>
		/// Select a stream scheme.
		/// </summary>
		/// <param name="selector">The selector that indicates cryptographic protection that is being requested.</param>
		/// <returns>The <see cref="ISecurityProtocolProtection">stream protection selector</see>.</returns>
		public static ISecurityStreamProtectionSetup SelectStreamProtection(object selector = null)
		{
			return (ISecurityStreamProtectionSetup)CreateFromSelector(selector);
		}

		/// <summary>
		/// Create a stream protection instance configured with encryption type selector and key.
		/// </summary>
		/// <param name="key">The key that is used to protect the stream. The key can be a key bank entry, an encryption key secret, or a terminal that yields one.</param>
		/// <param name="selector">The selector that indicates cryptographic protection that is being requested.</param>
		/// <returns>The <see cref="ISecurityStreamProtection">stream protection instance</see>.</returns>
		public ISecurityStreamProtection CreateProtection(object key, object selector = null)
		{
			ISecurityStreamProtectionSetup protection = SelectStreamProtection(selector);

			while(true)
			{
				if (key is Key)
				{
					protection.SetKey(_sp.GetService<IKeyStoreSecret>().DeriveSessionKey((Key)key, null));
				}
				else
				if (key is IEncryptionKeySecret)
				{
					// A secret is handed to SetKey as it is, with no session-key derivation.
					protection.SetKey(key);
				}
				else
				if (key is ISecurityProtocolTerminal)
				{
					key = ((ISecurityProtocolTerminal)key).GetResult("Secret");

					continue;
				}
				else
				{
					// A null key also ends up here.
					throw new ArgumentException("E3453-09: protection factory is unable to use ["+key+"].");
				}

				break;
			}

			return protection;
		}

		/// <summary>
		/// Validate authentication context
		/// </summary>
		/// <param name="ac">The <see cref="IAuthenticationContext2">authentication context</see> being validated.</param>
		/// <exception cref="ArgumentNullException">No authentication context has been provided.</exception>
		/// <exception cref="ArgumentException">The authentication context is not ready.</exception>
		private static void ValidateAuthenticationContext(IAuthenticationContext2 ac)
		{
			if (ac == null)
			{
				throw new ArgumentNullException(nameof(ac));
			}

			if (ac.IsReady == false)
			{
				throw new ArgumentException("authentication context is not ready.");
			}
		}

		/// <summary>
		/// A private helper method to replace a null selector value with the default and create the matching protection object.
		/// </summary>
		/// <param name="selector">The selector filter passed to the factory method.</param>
		/// <returns>The protection instance that matches the selector.</returns>
		private static object CreateFromSelector(object selector)
		{
			// When no selector is given, AES-GCM is used.
			selector = selector ?? new AesGcmProtectionMethod();

			if (selector is AesCbcHmacSha256ProtectionMethod)
				return new AesCbcHmacSha256Encryption();
			else
			if (selector is AesGcmProtectionMethod)
				return new AesGcmEncryption();
			else
			if (selector is Aes3056ProtectionMethod)
				return new Aes3424Protection();
			else
				throw new NotImplementedException();
		}
	}
}
