using SQL2DB.BlockDevices.Abstract;


namespace SQL2DB.BlockDevices.Data
{
  /// <summary>
  /// Represents the extended container parameters the container implementation creates a database with.
  /// </summary>

  public class BlockDeviceContainerParameters
  {

    public string BlockDeviceDriver;
    public string FilesDirectory;

    /// <summary>
    /// Carries the key identifier, method and credential consumed by ContainerProtection.Add.
    /// </summary>
    public ProtectionParameters Protection;

    public bool CreateIf;

  }

}
