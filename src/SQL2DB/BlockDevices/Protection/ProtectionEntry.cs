/*
 * Pairs a key identifier and protection method with the stored key header and, once opened or
 * created, the key handle (CPK); HasCryptogram tells whether the header can be tried for opening.
 */
using System;
using SQL2DB.BlockDevices.Data;
using Security.P4363;


namespace SQL2DB.BlockDevices.Protection
{

  /// <summary>
  /// Represents an input credential together with its generated or deserialized CPK header (opaque cryptogram).
  /// </summary>

  internal class ProtectionEntry
  {

    public string KeyIdentifier { get; }
    public ProtectionKeyHeader Header { get; set; }

    public bool HasCryptogram { get => Header?.EncodedCryptogram != null; }

    public IDatabaseKeyHandle CPK;

    public string Method { get; }

    public ProtectionStatus Status;


    public ProtectionEntry(string method, string keyid)
    { 
      // A null method is rejected, while a null key identifier is accepted here.
      Method = method ?? throw new ArgumentNullException(nameof(method));

      KeyIdentifier = keyid;

      Status = ProtectionStatus.Initial;
    } 

    public override string ToString()
    {
      return GetType().Name + $"({KeyIdentifier}, " + CPK?.ToString() + ")";
    }

  }

}
