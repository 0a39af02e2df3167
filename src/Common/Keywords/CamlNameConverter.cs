using System;
using System.Collections.Generic;

namespace Common.Keywords
{
    /// <summary>
    /// Splits a camel-case name into its humps: "KeywordExtractor" gives "Keyword", "Extractor",
    /// and an upper-case run keeps its letters up to the hump after it, so "HTMLParser" gives
    /// "HTML", "Parser". A name with no hump is one element.
    /// </summary>
    public class CamlNameConverter
    {
        public string[] ToCamlElements(string name)
        {
            List<string> elements = new List<string>();
            int start = 0;

            for (int i = 1; i < name.Length; i++)
            {
                // A hump starts at an upper-case letter after a lower-case letter or digit, or at
                // the last letter of an upper-case run that a lower-case letter follows.
                if (Char.IsUpper(name[i]) &&
                    (Char.IsLower(name[i - 1]) || Char.IsDigit(name[i - 1]) ||
                     (Char.IsUpper(name[i - 1]) && i + 1 < name.Length && Char.IsLower(name[i + 1]))))
                {
                    elements.Add(name.Substring(start, i - start));
                    start = i;
                }
            }

            elements.Add(name.Substring(start));

            return elements.ToArray();
        }
    }
}
