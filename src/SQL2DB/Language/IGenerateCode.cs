/*
 * Internal code-emission step that writes into a shared StatementContext.
 */
namespace SQL2DB.Language
{
    internal interface IGenerateCode
    {
        public void Emit(StatementContext context);
    }
}
