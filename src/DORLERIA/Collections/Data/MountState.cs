/*
 * Mount states; the numeric values skip numbers, so compare by name.
 */
namespace DORLERIA.Collections.Data {
  public enum MountState : int {
    Unspecified = 0,
    NotMounted = 1,
    Mounting = 2,
    Mounted = 5,
    Available = 7,
    Unavailable = 8,
    Failed = 9
  }
}
