/*
 * Ways a collection may be mounted: disabled, on demand, or automatically.
 */
namespace DORLERIA.Collections.Data {
  public enum MountMode : int {
    Disabled,
    OnDemand,
    Automatic
  }
}
