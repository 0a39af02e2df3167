namespace SQL2DB.BlockDevices.Data
{

  /// <summary>
  /// Represents the internal (extended) meta-data stored on the container.
  /// </summary>

  public class ContainerKeyMaterial
  {

    /// <summary>
    /// Describes the container protection algorithm.
    /// </summary>

    public ContainerProtectionAlgorithm Algorithm;

    /// <summary>
    /// Specifies the random file encryption key material.
    /// </summary>

    public byte[] FileEncryptionKey;

    /// <summary>
    /// This is serialized together with the key. Algorithm is not serialized, so deserialized
    /// material keeps the default algorithm.
    /// </summary>
    public long SeedingOffset;

  }

}
