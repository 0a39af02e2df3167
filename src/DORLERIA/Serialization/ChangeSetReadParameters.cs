/*
 * Holds one nullable, untyped Author value for callers to pass along.
 */
#nullable enable

using Common.Collections;

namespace DORLERIA.Serialization
{
   public class ChangeSetReadParameters
   {
      public object? Author;
   }
}
