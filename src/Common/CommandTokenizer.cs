using System.Collections.Generic;
using System.Text;

namespace Common
{
    /// <summary>
    /// Splits a command line into arguments at white space. Single or double quotes group text
    /// with white space into one argument; inside them the quote character doubled stands for
    /// itself, as <see cref="QuoteFormat.SingleQuoteEscapeDuplicate"/> and
    /// <see cref="QuoteFormat.DoubleQuoteEscapeDuplicate"/> write it. Quoted and unquoted text
    /// next to each other form one argument, and '' gives an empty argument. A quote left open
    /// runs to the end of the line. Backslashes are plain characters (Windows paths).
    /// </summary>
    public class CommandTokenizer
    {
        public string[] Split(string commandline)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            bool intoken = false;
            char quote = '\0';

            for (int i = 0; i < commandline.Length; i++)
            {
                char c = commandline[i];
                if (quote != '\0')
                {
                    if (c != quote)
                        current.Append(c);
                    else if (i + 1 < commandline.Length && commandline[i + 1] == quote)
                        current.Append(commandline[++i]);
                    else
                        quote = '\0';
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                    intoken = true;
                }
                else if (char.IsWhiteSpace(c))
                {
                    if (intoken)
                    {
                        result.Add(current.ToString());
                        current.Clear();
                        intoken = false;
                    }
                }
                else
                {
                    current.Append(c);
                    intoken = true;
                }
            }
            if (intoken)
                result.Add(current.ToString());
            return result.ToArray();
        }
    }
}
