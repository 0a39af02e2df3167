/*
 * Sink for generated source text: code, comments, separators and listing lines, with indentation
 * changed through PushIndent and PopIndent.
 */
namespace SQL2DB.Interfaces
{      
    public interface ISourceCodeOutput
    {
        public void EmitCode(string text);
        public void EmitComment(string comment);
        public void EmitSeparator();
        public void EmitListing(string line);
        public void PushIndent();
        public void PopIndent();
    }
}
