/*
 * Applies the copy rules for conflicts, but keeps every action unchanged, so a delete stays a
 * delete.
 */
using DORLERIA.Changes;
using DORLERIA.Content;

namespace DORLERIA.Namespaces.Strategies
{
   public class UpdateNamespaceComparerStrategy : CopyNamespaceComparerStrategy
   {
      public override NamespaceComparerActionCode ConvertAction(NamespaceComparerActionCode action, INamespaceNode a, INamespaceNode b)
      {
         return action;
      }
   }
}
