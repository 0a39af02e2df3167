/*
 * Builds one AES instance in ECB mode without padding from the file encryption key and hands out
 * offset-bound transforms that share its encryptor and decryptor. The zero IV passed on creation
 * has no effect in ECB mode; the offset-dependent part comes from P4248Transform.
 */
using System.Security.Cryptography;

using SQL2DB.BlockDevices.Abstract;


namespace SQL2DB.BlockDevices.Protection.P4248
{

  /// <summary>
  /// Provides the P4248 container protection cryptography using AES.
  /// </summary>

  public class P4248ProtectionProvider : ProtectionProvider
  {

    readonly Aes _aes;
    byte[] _iv;

    public override int BlockSize => 16;

    public ICryptoTransform Encryptor { get; }
    public ICryptoTransform Decryptor { get; }


    public P4248ProtectionProvider(byte[] fek)
    {
      _aes = Aes.Create();
      // With no padding, every call to the shared transforms must cover whole 16-byte blocks.
      _aes.Mode = CipherMode.ECB; _aes.Padding = PaddingMode.None;

      _iv = new byte[BlockSize];

      Encryptor = _aes.CreateEncryptor(fek, _iv);
      Decryptor = _aes.CreateDecryptor(fek, _iv);
    }

    protected override void Dispose(bool disposing)
    {
      _aes.Dispose(); base.Dispose(disposing);
    }

    public override ICryptoTransform CreateDecryptor(long fileoffset)
    {
      return new P4248Transform(this, fileoffset, true);
    }
    public override ICryptoTransform CreateEncryptor(long fileoffset)
    {
      return new P4248Transform(this, fileoffset, false);
    }

  }

}
