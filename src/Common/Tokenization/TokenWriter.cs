using System;
using System.Text;

namespace Common.Tokenization
{
    /// <summary>
    /// Writes text line by line with an indentation of four spaces per level, for generated code
    /// and debug listings.
    /// </summary>
    public class TokenWriter
    {
        private const string IndentUnit = "    ";

        private readonly StringBuilder _text = new StringBuilder();
        private int _indent;
        private bool _linestart = true;

        /// <summary>
        /// The text written so far.
        /// </summary>
        public string Text => _text.ToString();

        /// <summary>
        /// Writes the text; at the start of a line the indentation goes first. Line breaks inside
        /// the text are written as they are, without indentation.
        /// </summary>
        public void Write(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;

            if (_linestart)
            {
                for (int i = 0; i < _indent; i++)
                    _text.Append(IndentUnit);
            }

            _text.Append(text);
            _linestart = text.EndsWith("\n");
        }

        public void WriteLine(string text = null)
        {
            Write(text);
            _text.Append(Environment.NewLine);
            _linestart = true;
        }

        public void WriteSpace()
        {
            Write(" ");
        }

        /// <summary>
        /// Indents the lines that follow by one more level.
        /// </summary>
        public void Indent()
        {
            _indent++;
        }

        public void UnIndent()
        {
            _indent--;
        }

        /// <summary>
        /// Writes "{" on a line of its own and indents the block.
        /// </summary>
        public void WriteCBlockStart()
        {
            WriteLine("{");
            Indent();
        }

        /// <summary>
        /// Ends the indentation of the block and writes "}" on a line of its own.
        /// </summary>
        public void WriteCBlockEnd()
        {
            UnIndent();
            WriteLine("}");
        }
    }
}
