/*
 * Keeps a running SHA-256 digest behind the IGHASH interface. The first Write must supply exactly
 * one block of the support object's block size. That block is kept as the IV and fed into a newly
 * created hash, and every later write appends bytes to the same hash. ComputeTag finishes the
 * digest and returns it, so it needs the IV write to have happened first. CreateChild returns a
 * separate instance that shares only the support object.
 */
using System;
using System.Security.Cryptography;
using System.Threading;

using Security.Interfaces.Algorithms;
using Security.Interfaces.Protection;
using Common;

namespace Security.Algorithms.A2532
{
    internal class A2532Root : IGHASH, IGHASHChild
    {
        private readonly IStreamProtectionSupport _support;
        /// <summary>
        /// Starts at initial; the first Write moves it to content, and nothing moves it back.
        /// </summary>
        private State _state;
        private byte[] _iv;
        private SHA256 _hash;

        /// <summary>
        /// Shared by all instances and incremented atomically in the constructor, so each instance
        /// gets a distinct number for its trace label.
        /// </summary>
        private static int _seed;
        private int _id;

        private enum State
        {
            initial,
            content
        }

        private int BlockSize
        {
            get { return _support.BlockSize; }
        }

        public byte[] Value
        {
            get;
            private set;
        }

        public A2532Root(IStreamProtectionSupport support)
        {
            _support = support;
            _state = State.initial;

            _id = Interlocked.Increment(ref _seed);
        }

        public override string ToString()
        {
            return GetType().Name + "(" + _id + ")";
        }

        private void Trace(string message)
        {
            Common.Log.Debug("[{0,-30}] {1}", this, message);
        }

        #region IGHASH Implementation

        public byte[] ComputeTag(byte[] ktag)
        {
            Trace("compute tag, ktag " + ktag.ToHex() + " ...");

            // An empty final block closes the digest so that Hash can be read; the ktag argument
            // only appears in the trace.
            _hash.TransformFinalBlock(new byte[0], 0, 0);
            return _hash.Hash;
        }

        public IGHASHChild CreateChild()
        {
            Trace("create child ...");

            return new A2532Root(_support);
        }

        public void Write(byte[] data)
        {
            switch (_state)
            {
                case State.initial:

                    // A first write of any other length is rejected. For example, with a 16-byte
                    // block size, a 12-byte first write throws.
                    if (data.Length != BlockSize)
                    {
                        throw new InvalidOperationException("E2532-06: A2532 requires initial IV.");
                    }

                    // Cloned so that later changes to the caller's array do not alter the stored
                    // IV.
                    _iv = (byte[])data.Clone();

                    Trace("IV " + _iv.ToHex());

                    Value = new byte[BlockSize];

                    _hash = SHA256.Create();
                    _hash.TransformBlock(_iv, 0, _iv.Length, null, 0);

                    _state = State.content;
                    break;

                case State.content:
                    AccumulateContent(data, 0, data.Length);
                    break;
            }
        }

        private void AccumulateContent(byte[] data, int offset, int length)
        {
            Trace("accumulate " + length + " bytes ...");

            _hash.TransformBlock(data, offset, length, null, 0);
        }

        /// <summary>
        /// Skips the state switch, so it depends on an earlier IV write having created the hash.
        /// </summary>
        public void Write(byte[] data, int offset, int length)
        {
            AccumulateContent(data, offset, length);
        }

        public void Write(IGHASHChild child)
        {
            throw new NotImplementedException();
        }

        public void WriteAuthenticationData(byte[] authdata)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
