/*
 * Option values: None is zero, 1 disables schema installation.
 */
namespace DORLERIA.FileSystems {
  public enum DORLERIA4260Options : int {
    None = 0,
    DisableSchemaInstallation = 1
  }
}
