/*
 * Internal step that allocates variables against a shared StatementContext.
 */
namespace SQL2DB.Language
{
    internal interface IAllocateVariables
    {
        public void AllocateVariables(StatementContext context);
    }
}
