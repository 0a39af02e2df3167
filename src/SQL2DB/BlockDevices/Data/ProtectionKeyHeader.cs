using System;
using SQL2DB.BlockDevices.Abstract;


namespace SQL2DB.BlockDevices.Data
{

  /// <summary>
  /// Represents the cryptographic KEY- header, used to store a key cryptogram.
  /// </summary>

  public class ProtectionKeyHeader : BlockHeader
  {
    //  method, key identifier & cryptogram

    public string MethodIdentifier;

    /// <summary>
    /// Must be non-null when serialized, because its length is written as a 7-bit prefix.
    /// </summary>
    public byte[] EncodedCryptogram;

    /// <summary>
    /// A null identifier is written as an empty string, so it reads back as empty rather than null.
    /// </summary>
    public string KeyIdentifier;

    public override Abstract.BlockType Type => Abstract.BlockType.ProtectionKey;


    public ProtectionKeyHeader()
    {
    }
    
    public ProtectionKeyHeader(string methodidentifier, string keyid, byte[] cryptogram)
    {
      EncodedCryptogram = cryptogram;
      MethodIdentifier = methodidentifier;
      KeyIdentifier = keyid;
    }

    public override string ToString()
    {
      return $"KEYP({KeyIdentifier}, {EncodedCryptogram?.Length})";
    }

  }

}
