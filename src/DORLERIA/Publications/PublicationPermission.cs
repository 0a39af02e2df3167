/*
 * Publication permissions: read is the zero default, then write and owner.
 */
namespace DORLERIA.Publications {
  public enum PublicationPermission : int {
    read = 0,
    write = 1,
    owner = 2
  }
}
