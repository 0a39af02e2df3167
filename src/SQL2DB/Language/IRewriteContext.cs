/*
 * Text sink for rebuilding SQL text, with line breaks and changes of indent level.
 */
namespace SQL2DB.Language
{
    internal interface IRewriteContext
    {
        public void AppendLine();
        public void Append(string s);
        public void Indent();
        public void Unindent();
    }
}
