/*
 * Implements ICryptoTransform as a pass-through that copies bytes unchanged, so it can take a
 * cipher's place, for example in a CryptoStream. Block sizes of one let it accept any byte count.
 */
using Common;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace DORLERIA.Security.Streams
{
	internal class ProtectionIdentityTransform : ICryptoTransform
    {
        public int InputBlockSize => 1;
        public int OutputBlockSize => 1;
        public bool CanTransformMultipleBlocks => true;
        public bool CanReuseTransform => true;
        public void Dispose() { }
        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            // One output byte is written per input byte, so inputCount is also the count returned.
            Array.Copy(inputBuffer, inputOffset, outputBuffer, outputOffset, inputCount);
            return inputCount;
        }
        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            return inputBuffer.Extract(inputOffset, inputCount);
        }
    }
}
