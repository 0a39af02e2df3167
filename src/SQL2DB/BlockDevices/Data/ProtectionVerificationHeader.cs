/*
 * Header block that carries one opaque byte buffer for container key verification. ToString reads
 * Data.Length, so Data must be set before the block is printed.
 */
using System;
using SQL2DB.BlockDevices.Abstract;


namespace SQL2DB.BlockDevices.Data
{

  /// <summary>
  /// Represents the cryptographic VERIFIER- header.
  /// </summary>

  public class ProtectionVerificationHeader : BlockHeader
  {

    public byte[] Data;

    public override Abstract.BlockType Type => Abstract.BlockType.ProtectionVerifier;

    public override string ToString()
    {
      return "VERF(" + Data.Length + ")";
    }

    public ProtectionVerificationHeader()
    {
    }

  }

}
