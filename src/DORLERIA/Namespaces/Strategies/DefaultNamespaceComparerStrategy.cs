/*
 * Decides conflicts from change times alone, never from content, and does not merge directories.
 */
using DORLERIA.Changes;
using Common;
using DORLERIA.Streams;

namespace DORLERIA.Namespaces.Strategies
{
   public class DefaultNamespaceComparerStrategy : NamespaceComparerStrategy
   {
      public override bool MergeDirectories => false;

      public override NamespaceComparerActionCode ResolveConflict(ChangeRadical ra, ChangeRadical rb)
      {
         NamespaceComparerActionCode action;

         // Both times are required; if either is missing, the result is replace.
         if (ra.ChangeTime.HasValue && rb.ChangeTime.HasValue == true)
         {
            if (ra.ChangeTime.Value == rb.ChangeTime.Value)
            {
               // Identical times are taken to mean the same version, so the entry is skipped.
               action = NamespaceComparerActionCode.skip;
            }
            else
            {
               // If a is newer, the result is update, except over a directory in b, which is
               // skipped. If a is older, the result is replace. For example, a at 10:05 against a
               // file b at 10:00 gives update.
               if (ra.ChangeTime.Value > rb.ChangeTime.Value)
               {
                  // a newer change never lets a file overwrite a directory.
                  if (rb.Kind == Template.directory)
                     action = NamespaceComparerActionCode.skip;
                  else
                     action = NamespaceComparerActionCode.update;
               }
               else
                  action = NamespaceComparerActionCode.replace;
            }
         }
         else
            action = NamespaceComparerActionCode.replace;

         return action;
      }
   }
}
