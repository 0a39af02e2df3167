/*
 * Holds a file name, a character offset, a line and a column for a piece of source text, and
 * prints as name(line,column) without the offset.
 */
using System;

namespace SQL2DB.Parser
{
    [Serializable()]
    public class SourceLocation
    {
        public string FileName { get; set; }

        public int StartPosition { get; private set; }

        public int LineNumber { get; set; }

        public int ColumnNumber { get; set; }

        public SourceLocation(string filename, int charpos, int line, int column)
        {
            FileName = filename;
            // StartPosition has a private setter, so it can only be given here; the other
            // properties stay writable.
            StartPosition = charpos;
            LineNumber = line;
            ColumnNumber = column;
        }

        public override string ToString()
        {
            return FileName + "(" + LineNumber.ToString() + "," + ColumnNumber.ToString() + ")";
        }
    }
}
