/*
 * Declares property lookup by name for a content transformation.
 */
namespace DORLERIA.Publications {
  public interface ITransformationContext {
    string GetProperty(string propertyname);
  }
}
