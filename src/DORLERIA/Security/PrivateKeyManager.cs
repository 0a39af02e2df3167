/*
 * Keeps a process-wide cache of RSA private keys, keyed by the bytes of a certificate's key
 * identifier, so a key can later be rebuilt from its identifier alone. RegisterPrivateKey exports
 * a certificate's RSA private-key parameters into an entry created on demand. GetPrivateKey
 * rebuilds a fresh RSA object from them, or returns null when nothing was cached.
 */
using Common;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System;

namespace DORLERIA.Security
	{
	public class PrivateKeyManager
		{
		/// <summary>
		/// ByteArrayComparer makes lookups compare identifier contents instead of array references,
		/// and every access goes through the lock in GetEntry.
		/// </summary>
		private readonly Dictionary<byte[], Entry> _entries = new Dictionary<byte[], Entry>(new ByteArrayComparer());
		private PrivateKeyManager() { }
		private static bool ShowWarnings => false;

		public static PrivateKeyManager Instance { get; } = new PrivateKeyManager();

		public static void RegisterPrivateKey(X509Certificate2 c)
			{
			RSA rsa = c.GetRSAPrivateKey();
			if(rsa != null)
				{
				byte[] id = c.GetDORLERIAKeyIdentifier();
				// Registering the same identifier again reuses the entry and overwrites its
				// parameters.
				Entry entry = Instance.GetEntry(id, true);
				entry.SetPrivateKey(rsa);
				}
			else
				{
				Log.Warning("W5073-26: private key type not supported.");
				}
			}
		public T GetPrivateKey<T>(byte[] keyid) where T: class
			{
			Entry entry = this.GetEntry(keyid, false);
			if(entry != null)
				{
				return entry.GetPrivateKey<T>();
				}
			else
				{
				return null;
				}
			}
		private Entry GetEntry(byte[] keyid, bool createif)
			{
			Entry entry;
			lock(this._entries)
				{
				if(!this._entries.TryGetValue(keyid, out entry))
					{
					if(createif)
						{
						entry = new Entry(keyid);
						this._entries.Add(keyid, entry);
						}
					}
				}
			return entry;
			}
		class Entry
			{
			private readonly byte[] _keyid;
			private RSAParameters _rsaparams;
			private bool _wascached;

			public Entry(byte[] keyid)
				{
				this._keyid = keyid;
				}

			public void SetPrivateKey(RSA pvk)
				{
				try
					{
					// If export throws, the entry stays uncached and GetPrivateKey yields null;
					// the warning stays silent while ShowWarnings is false.
					this._rsaparams = pvk.ExportParameters(true);
					this._wascached = true;
					}
				catch(Exception x)
					{
					if(ShowWarnings)
						{
						Log.CreateWarning()
							.WithHeader("W5073-28: PFX private-key was not cached: " + x.Message)
							.WithExceptionData(x)
							.Submit();
						}
					}
				}
			public T GetPrivateKey<T>() where T: class
				{
				// Matches T of RSA or any base of it such as AsymmetricAlgorithm, and each call
				// returns a new instance.
				if(this._wascached && typeof(T).IsAssignableFrom(typeof(RSA)))
					{
					RSA rsa = RSA.Create();
					rsa.ImportParameters(this._rsaparams);
					return rsa as T;
					}
				else
					{
					return null;
					}
				}
			}
		}
	}
