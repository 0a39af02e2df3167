/*
 * The base for message hashers. Subclasses choose the hash algorithm and how bytes are
 * canonicalized, then pass the bytes to WriteToBeDigested. The hash object is created on first
 * use, and the final value is computed once, on the first read of Value, and cached. All writes
 * must come before Value is read; OnBeforeGetValue lets a subclass add trailing bytes just before
 * that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Common;
using Serialization.MIME.Headers;

namespace Serialization.MIME.Abstract
{
    public abstract class Digestor
    {
        private readonly Lazy<HashAlgorithm> _hash;

        private readonly Lazy<byte[]> _value;

        private MemoryStream _tracebuffer;

        private static int _fidseed;

        protected static readonly byte[] CRLF = { 0xD, 0xA };

        public abstract void WriteHeaders(IEnumerable<IMimeHeader> headers);

        protected abstract HashAlgorithm OpenHash();

        protected HashAlgorithm Hash => _hash.Value;

        public string Key { get; }

        public byte[] Value => _value.Value;

        public bool WantBody { get; set; }

        public Digestor(string key)
        {
            Key = key;

            _hash = new Lazy<HashAlgorithm>(OpenHash);

            _value = new Lazy<byte[]>(GetValue);
        }

        /// <summary>
        /// This is fixed at false, so no trace buffer is filled and GetValue writes no trace file.
        /// </summary>
        protected bool ShowDigestorInput => false;

        public virtual void Write(byte[] buffer, int offset, int length)
        {
            WriteToBeDigested(buffer, offset, length);
        }

        protected void WriteToBeDigested(byte[] buffer, int offset, int length)
        {
            if (ShowDigestorInput)
            {
                _tracebuffer = _tracebuffer ?? new MemoryStream();

                _tracebuffer.Write(buffer, offset, length);
            }

            Hash.TransformBlock(buffer, offset, length, null, 0);
        }

        private byte[] GetValue()
        {
            OnBeforeGetValue();

            // Finishing with an empty final block leaves Hash.Hash holding the digest of every
            // byte written so far.
            Hash.TransformFinalBlock(new byte[0], 0, 0);

            if (_tracebuffer != null)
            {
                string path = "digestor" + Interlocked.Increment(ref _fidseed).ToString() + ".txt";

                Log.Restraint("R3103-06: DBG: write '" + path + "' ...");

                File.WriteAllBytes(path, _tracebuffer.ToArray());
            }

            return Hash.Hash;
        }

        protected virtual void OnBeforeGetValue()
        {
        }
    }
}
