/*
 * Opens keystores on demand by label and caches one provider per label, so a repeated Lookup with
 * the same label returns the same instance. Each new store is built from a clone of the shared
 * parameters with its own label and optional password. All map changes are made under one lock.
 * Unload and Dispose remove entries and dispose the stores.
 */
using System;
using System.Collections.Generic;
using Common;
using Security.Exceptions;
using Security.Interfaces.KeyStores;
using Security.KeyStores;

namespace Security
{
	/// <summary>
	/// Keystore that is the collection of local file-based keystore.
	/// </summary>
	public class KeyStoreCollection : IKeyStoreManager, IDisposable
	{
		private readonly KeyStoreParameters _ksp;

		private readonly HashSet<IKeyStoreProvider>  _stores   ;
		private readonly Dictionary<string, IKeyStoreProvider> _labelmap;

		public KeyStoreCollection(KeyStoreParameters ksp)
		{
			_ksp      = ksp;
			_stores   = new HashSet<IKeyStoreProvider>();
			_labelmap = new Dictionary<string, IKeyStoreProvider>();
		}

		public void Dispose()
		{
			lock (Lock)
			{
				foreach (var store in _labelmap.Values)
				{
					store.Dispose();
				}

				_labelmap.Clear();
				_stores  .Clear();
			}
		}

		public IKeyStoreProvider Lookup(string label, bool create = true, object password = null)
		{
			IKeyStoreProvider result;

			lock (Lock)
			{
				if (_labelmap.TryGetValue(label, out result) == false)
				{
					// The clone keeps per-label settings out of the shared parameters used for
					// later labels.
					var ksp = _ksp.Clone();

					ksp.Label    = label;
					// The password matters only on the first open of a label; a cached store is
					// returned regardless of it.
					ksp.Password = password ?? ksp.Password;

					try
					{
						result = new KeyStoreFactory().CreateKeyStore(ksp);
					}
					catch (Exception e)
					{
						// The error names path/label when a path is configured, and the bare label
						// otherwise.
						var t = ksp.Path == null ? label : ksp.Path + "/" + label;

						throw new KeyStoreOpenException("E2060-16: key store configuration "+_ksp.Configuration.Name.Quote()+" failed to open "+t.Quote()+".", e);
					}

					_stores.Add(result);
					_labelmap.Add(label, result);
				}
			}
			
			return result;
		}

		public void Unload(IKeyStoreProvider store)
		{
			IKeyStoreProvider actual = null;

			lock(Lock)
			{
				if (_labelmap.TryGetValue(store.Label, out actual))
				{
					// Only the exact cached instance is removed and disposed; a different provider
					// carrying the same label is left alone.
					if(store == actual)
					{
						_labelmap.Remove(actual.Label);
						_stores  .Remove(actual);
					}
					else
					{
						actual = null;
					}
				}
			}

			if (actual != null)
			{
				// Disposal runs outside the lock, after the entry is gone, so other lookups are
				// not blocked.
				actual.Dispose();
			}
		}

		protected object Lock => _lockobj;

		private readonly object _lockobj = new object();

		public KeyStoreParameters Parameters => _ksp;
	}
}
