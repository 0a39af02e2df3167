/*
 * Replaces on every conflict regardless of times or contents, and merges directories.
 */
using DORLERIA.Changes;

namespace DORLERIA.Namespaces.Strategies
{
   public class ForceNamespaceComparerStrategy : NamespaceComparerStrategy
   {
      public override bool MergeDirectories => true;

      public override NamespaceComparerActionCode ResolveConflict(ChangeRadical ra, ChangeRadical rb)
      {
         return NamespaceComparerActionCode.replace;
      }
   }
}
