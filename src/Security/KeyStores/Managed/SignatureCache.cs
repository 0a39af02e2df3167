/*
 * Caches validation results under the ToSHA256 digest of the given byte arrays, concatenated in
 * order, so the same arrays in the same order map to one entry.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;

namespace Security.KeyStores.Managed
{
	internal class SignatureCache
	{
		private readonly Dictionary<byte[], bool> _cache = new Dictionary<byte[], bool>(new ByteArrayComparer());

		public bool TryGetValidationResult(out bool result, params byte[][] keylist)
		{
			return _cache.TryGetValue (DigestKeyList (keylist), out result);
		}

		public void SetValidationResult(bool result, params byte[][] keylist)
		{
			var digest = DigestKeyList(keylist);
			// Only the first result recorded for a key list is kept; later calls with the same
			// list leave it unchanged.
			if (!_cache.ContainsKey (digest))
				_cache.Add (digest, result);
		}

		private byte[] DigestKeyList(IEnumerable<byte[]> keylist)
		{
			var ms = new MemoryStream();
			foreach (var rawkey in keylist)
				ms.Write (rawkey);
			return ms.ToArray ().ToSHA256 ();
		}
	}
}
