/*
 * Include dispositions; the nonzero values are distinct powers of two.
 */
namespace DORLERIA.Manifest.Builder {
  public enum IncludeDisposition : int {
    Unspecified = 0,
    Inline = 1,
    Attachment = 2,
    MainContent = 4,
  }
}
