/*
 * Writes an element's reparseable SQL text into an IRewriteContext.
 */
namespace SQL2DB.Language
{
    internal interface ISQLRewriteElement
    {
        public void GetReparseableString(IRewriteContext sb);
    }
}
