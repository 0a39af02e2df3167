/*
 * Declares an async transform from a source stream to a destination stream.
 */
using System.IO;
using System.Threading.Tasks;

namespace DORLERIA.Publications {
  public interface IContentTransformation {
    Task Transform(ITransformationContext context, Stream source, Stream destination);
  }
}
