using DORLERIA.Local;

namespace DORLERIA.Interfaces {
  // Given a local path name, find the local file system that should manage it.
  public interface ILocalFileSystemVolumeManager {
    /// <summary>
    /// The path is a local file path, not a namespace path.
    /// </summary>
    LocalVolumeInformation GetVolumeInformation(string path);
  }
}
