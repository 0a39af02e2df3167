/*
 * Resolves a conflict between two entries for a copy. Content digests decide between skip and
 * replace, and timestamps decide only when exact times are in use. ConvertAction also turns a
 * delete into a pass or a no-op, depending on whether b exists.
 */
using DORLERIA.Changes;
using DORLERIA.Content;
using Common;
using System;

namespace DORLERIA.Namespaces.Strategies
{
   public class CopyNamespaceComparerStrategy : NamespaceComparerStrategy
   {
      /// <summary>
      /// Directories on both sides are merged rather than treated as a conflict.
      /// </summary>
      public override bool MergeDirectories => true;

      public override NamespaceComparerActionCode ResolveConflict(ChangeRadical ra, ChangeRadical rb)
      {
         NamespaceComparerActionCode action;


         // With non-exact times, timestamps are ignored entirely and only content equality
         // decides.
         if (UseNonExactTimes)
         {
            if (AreEqualContents(ra.Content as IStreamContent, rb.Content as IStreamContent))
               action = NamespaceComparerActionCode.skip;
            else
               action = NamespaceComparerActionCode.replace;
         }
         else if (ra.ChangeTime.HasValue && rb.ChangeTime.HasValue == true)
         {
            // Equal times still require equal digests to skip; different times replace without
            // reading any content, and so does a time missing on either side (the final else).
            if (ra.ChangeTime.Value == rb.ChangeTime.Value)
            {
               if (AreEqualContents(ra.Content as IStreamContent, rb.Content as IStreamContent))
                  action = NamespaceComparerActionCode.skip;
               else
                  action = NamespaceComparerActionCode.replace;
            }
            else
            {
               action = NamespaceComparerActionCode.replace;
            }
         }
         else
            action = NamespaceComparerActionCode.replace;

         return action;
      }

      public override NamespaceComparerActionCode ConvertAction(NamespaceComparerActionCode action, INamespaceNode a, INamespaceNode b)
      {
         //  our intention is that "b" is the origin, and we have to undo all of the changes in origin,
         //  so actually in the orientation of this comparison we need a pass (pass through) operator and not
         //  as delete or no action here.
         if (action == NamespaceComparerActionCode.delete)
         {
            // Delete becomes pass when b holds a node, and none when b is null.
            if (b.IsNull == false)
               action = NamespaceComparerActionCode.pass;
            else
               action = NamespaceComparerActionCode.none;
         }

         return action;
      }

      private bool AreEqualContents(IStreamContent a, IStreamContent b)
      {
         if (a == null)
            return false;

         if (b == null)
            return false;

         // Dynamic content computes its digest first, so that OriginalDigest reflects the current
         // bytes.
         if (a.IsDynamic)
            a.CalculateDigest();

         if (b.IsDynamic)
            b.CalculateDigest();

         // Null content or a missing digest counts as different, so the caller replaces.
         if (a.OriginalDigest == null || b.OriginalDigest == null)
            return false;

         return new ByteArrayComparer().Equals(a.OriginalDigest, b.OriginalDigest);
      }
   }
}
