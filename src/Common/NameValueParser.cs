using System.Collections.Specialized;

namespace Common
{
    /// <summary>
    /// Parses "name=value;name=value" text, such as a connection string, with the given assignment
    /// and separator characters. Names and values are trimmed; a value may hold further assignment
    /// characters; empty parts are skipped. Names are matched without regard to case, and a part
    /// without an assignment gives a null value.
    /// </summary>
    public class NameValueParser
    {
        private readonly char _assignment;
        private readonly char _separator;

        public NameValueParser(char assignment, char separator)
        {
            _assignment = assignment;
            _separator = separator;
        }

        public NameValueCollection Parse(string text)
        {
            var result = new NameValueCollection();
            foreach (var part in text.Split(_separator))
            {
                if (string.IsNullOrWhiteSpace(part))
                    continue;
                var pair = part.Split(_assignment, 2);
                result[pair[0].Trim()] = pair.Length > 1 ? pair[1].Trim() : null;
            }
            return result;
        }
    }
}
