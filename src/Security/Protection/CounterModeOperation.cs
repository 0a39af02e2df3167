/*
 * Performs counter-mode encryption by XORing data with encrypted counters derived from a base
 * value and a byte position. Counters are little-endian numbers held in the low bytes of a 16-byte
 * block, advanced with Add or Increment.
 */
using System;

using Common;

using Security.Algorithms;
using Security.Interfaces.Protection;

namespace Security.Protection
{
	/// <summary>
	/// AES counter mode key stream.
	/// </summary>
	/// <remarks>
	/// NIST SP 800-38A 
	/// </remarks>
	internal class CounterModeOperation
	{
		private readonly IStreamProtectionSupport             _protection;
		private readonly byte[]                               _key; // k

		public int BlockSize => _protection.BlockSize;

		public CounterModeOperation(IStreamProtectionSupport protection, byte[] key)
			{
				_protection = protection ?? throw new ArgumentNullException();
				_key        = key        ?? throw new ArgumentNullException();
			}

		/// <summary>
		/// XORs the buffer range with the counter mode key stream.
		/// </summary>
		public void XorBuffer(byte[] buffer, int offset, int count, long position)
		{
			// The counter starts at the base plus the block index of position and is incremented
			// before each block. Position 40 with 16-byte blocks therefore uses base+3 for the
			// first block and base+4 for the next.
			var n = position / BlockSize;

			var e = offset + count;

			byte[] ctr = (byte[])_key.Clone();

			Add(ctr, n);

			for(; offset < e; offset += BlockSize)
				{
					Add(ctr, 1);

					var v = _protection.EncryptBlock(ctr);

					var len = Math.Min(e - offset, BlockSize);
					// A final partial block uses only as many key-stream bytes as remain.
					if(len < v.Length) Array.Resize(ref v, len);

					XorBlockLeft(buffer, offset, v);
				}
		}

		public void XorBlockLeft(byte[] l, int offset, byte[] r)
			{
				var e = r.Length;

				for(int i = 0; i < e; i++)
					{
						l[offset + i] ^= r[i];
					}
			}

		/// <summary>
		/// Adds the 8 addend bytes, in BitConverter order, to counter bytes 0 to 7, and a carry out
		/// of byte 7 goes into byte 8 only. For example, [0xFF, 0, ...] plus 1 gives [0x00, 0x01,
		/// ...].
		/// </summary>
		public static void Add(byte[] counter, long addend)
			{
				int n = 16, i;

				byte[] a = BitConverter.GetBytes(addend);

				int k = 0;

				for(i = 0; i < n; i++)
					{
						if(i < a.Length)
							{
								var x = a[i] + counter[i] + k;

								counter[i] = (byte)x;

								k          = x >> 8;
							}
						else if(0 < k)
							{
								counter[i] += (byte)k;

								return;
							}
						else break;
					}
			}

		/// <summary>
		/// Common counter mode.
		/// </summary>
		/// <param name="counter"></param>
		public void Increment(byte[] counter)
			{
				var n = 1;

				// The carry ripples through up to all 16 bytes, so a counter of 0xFF in every byte
				// wraps to all zeros.
				for(var i = 0; 0 < n && i < 16; i++)
					{
						var x = counter[i] + n;

						counter[i] = (byte)x;

						n = x >> 8;
					}
			}
	}
}
