/*
 * Encrypts or decrypts file data in 16-byte blocks, each tied to the byte offset it starts at. For
 * a block at offset n, a key block is made by AES-encrypting n as a 16-byte little-endian value.
 * Encryption XORs the plaintext with that key block and then AES-encrypts the result; decryption
 * undoes both steps in reverse order. Each call advances the instance's own offset, so one
 * instance handles a sequential run of blocks.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Common;
using SQL2DB.Diagnostics;


namespace SQL2DB.BlockDevices.Protection.P4248
{
  internal class P4248Transform : ICryptoTransform
  {

    protected P4248ProtectionProvider Provider { get; }
    public int BlockSize => Provider.BlockSize;
    public int InputBlockSize => BlockSize;
    public int OutputBlockSize => BlockSize;

    public bool CanTransformMultipleBlocks => true;
    /// <summary>
    /// Not reusable because FileOffset advances with each call.
    /// </summary>
    public bool CanReuseTransform => false;

    protected bool Decrypt { get; }
    protected long FileOffset { get; private set; }


    public P4248Transform(P4248ProtectionProvider provider, long fileoffset, bool decrypt)
    {
      Provider = provider;
      FileOffset = fileoffset;
      Decrypt = decrypt;
    }
    
    public override string ToString()
    {
      return GetType().Name;
    }

    //  DIAGNOSTICS

    [Conditional("VERBOSE")]
    protected void Trace(string message) 
    {
      Log.Create(LogSeverity.network).WithHeader("[{0,-30}] {1}", this, message).Submit();
    }
    protected void Check(bool condition, string message = default)
    {
      RuntimeChecking.Check(condition, message);
    }

    public void Dispose() { }

    public int TransformBlock(byte[] inbuffer, int inoffset, int length, byte[] outbuffer, int outoffset)
    {
      int done;

      var blocksize = BlockSize;
      var keyblock = new byte[blocksize];

      // Lengths must be whole blocks, since the shared ECB transforms use no padding.
      Check(length % InputBlockSize == 0);

      if (!Decrypt)
      {

        //  Combine buffer with encrypted CTR

        for (var start = 0; start < length; start += blocksize)
        {
          //  Setup CTR values into buffer

          SetupKeyBlock(keyblock, FileOffset + start);                                          

          for (var i = 0; i < blocksize; i++) { 
            // Example: with FileOffset 0x20 and 32 bytes, the two blocks use key blocks derived
            // from offsets 0x20 and 0x30.
            outbuffer[outoffset + start + i] = (byte) (inbuffer[inoffset + start + i] ^ keyblock[i]); 
          }
        }

        //  Encrypt in-place
        
        done = Provider.Encryptor.TransformBlock(outbuffer, outoffset, length, outbuffer, outoffset);
      }
      else
      {
        //  Decrypt
        
        done = Provider.Decryptor.TransformBlock(inbuffer, inoffset, length, outbuffer, outoffset);

        //  Combine buffer

        for (var start = 0; start < length; start += blocksize)
        {
          SetupKeyBlock(keyblock, FileOffset + start);

          for (var i = 0; i < blocksize; i++) { 
            outbuffer[outoffset + start + i] ^= keyblock[i]; 
          }
        }
      }

      // Adding the byte count that AES reported lets the next call continue at the following block
      // offset.
      FileOffset = FileOffset + done; return done;
    }
    
    public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
    {
      // All data must already have passed through TransformBlock; a leftover partial block fails
      // this check.
      Check(inputCount == 0, "E4249-17: alignment required.");

      return new byte[0];
    }

    void SetupKeyBlock(byte[] result, long lba)
    {
      //  Setup CTR plaintext value (little-endian file offset)

      for (var i = 0; i < BlockSize; i++) 
      {
        // Arithmetic shifts leave bytes 8 to 15 zero for any non-negative offset.
        result[i] = (byte)(lba & 0xff); lba >>= 8; 
      }

      //  Generate CTR key (encrypted CTR value)

      Provider.Encryptor.TransformBlock(result, 0, BlockSize, result, 0);
    }

  }

}
