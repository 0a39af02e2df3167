/*
 * Supplies one shared device identity: a key store in the configured device certificate directory,
 * a self-signed certificate named after the machine, and a cache of credentials per principal. The
 * key store, device certificate and device name are created lazily on first use. Reading
 * DeviceCertificate forces the key store and device name into existence as well, since the
 * certificate is built from both. OpenCredential reuses the shared key store and keeps one
 * credential per qualified principal name for the life of the instance.
 */
using System;
using System.Collections.Generic;

using Common;

using Security;
using Security.Context;
using Security.Interfaces.KeyStores;
using Security.Interfaces.Certificates;
using Security.Configuration;
using Security.KeyStores;

using DORLERIA.Configuration;

namespace DORLERIA.Security
{
	public class DeviceCertificateManager
	{
		#region Construction

		private readonly Lazy<ISecurityContext> _devicecertificate;
		private readonly Lazy<string> _devicename;
		private readonly Lazy<IKeyStore> _ksm;
		/// <summary>
		/// Locked by OpenCredential; entries are never removed.
		/// </summary>
		private readonly Dictionary<string, ECICSecurityCredential> _credentials;

		public DeviceCertificateManager()
		{
			_ksm = new Lazy<IKeyStore>(ValidateKeyStore);
			_devicecertificate = new Lazy<ISecurityContext>(ValidateDeviceCertificate);
			_devicename = new Lazy<string>(ValidateDeviceName);

			_credentials = new Dictionary<string, ECICSecurityCredential>();
		}

		private static readonly Lazy<DeviceCertificateManager> _instance =
			new Lazy<DeviceCertificateManager>(() =>
			{
				return new DeviceCertificateManager();
			}
		);

		public static DeviceCertificateManager Instance => _instance.Value;

		public static ISecurityContext DeviceCertificate => Instance._devicecertificate.Value;

		public static string DeviceName => Instance._devicename.Value;

		#endregion
		#region Local helpers

		private IKeyStore KeyStore => _ksm.Value;

		private string SecurityDirectory => DORLERIAConfiguration.DeviceCertificateDirectory;

		public override string ToString()
		{
			return $"{GetType().Name}";
		}

		private bool Verbose => ClassTrace.IsTraceEnabled(typeof(DeviceCertificateManager));

		/// <summary>
		/// Calls to this method are removed from builds where DEBUG is not defined.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		private void Trace(string message)
		{
			if (Verbose)
			{
				Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
			}
		}
		#endregion
		#region Key store initialization

		/// <summary>
		/// The store is labeled with the configured device key store name and uses the default
		/// local file configuration.
		/// </summary>
		private IKeyStore ValidateKeyStore()
		{
			var p = new KeyStoreParameters(new DefaultLocalFileKeyStoreConfiguration())
				{
					Label = DORLERIAConfiguration.DeviceCertificateKeyStoreName,
					Path = SecurityDirectory
				};

			return new KeyStoreFactory().CreateKeyStore(p);
		}
		#endregion
		#region Certificate initialization

		private ISecurityContext ValidateDeviceCertificate()
		{
			// The key is requested under a fixed label in the device key store.
			var devicekey = KeyStore.CreateStatic("dorleria:certificate:device-key");

			var c = (IECICertificate) CertificateFactory.CreateSelfSignedECICertificate(KeyStore, devicekey, DeviceName);

			return new ECICSecurityCredential(KeyStore, c);
		}

		private string ValidateDeviceName()
		{
			// Falls back to the configured default name only when MachineName is null.
			return Environment.MachineName ?? DORLERIAConfiguration.DeviceCertificateNameDefault;
		}
		#endregion
		#region Credential operations

		public ECICSecurityCredential OpenCredential(ISecurityPrincipal principal)
		{
			// The qualified name is the cache key, so a later principal with the same name gets
			// the first credential even if its certificate differs.
			var i = principal.GetQualifiedName();

			ECICSecurityCredential c;

			// Cast before the cache check, so a principal whose certificate is not an
			// IECICertificate throws even when a credential for its name is cached.
			var x = (IECICertificate)principal.Certificate;

			lock (_credentials)
			{
				if (!_credentials.TryGetValue(i, out c))
				{
					c = new ECICSecurityCredential(KeyStore, x);

					_credentials.Add(i, c);
				}
			}

			return c;
		}
		#endregion
	} // class DeviceCertificateManager
}
