/*
 * Turns a dotted document identifier into keywords of falling score. It yields the whole
 * identifier, then its last dot segment at half score, and, when that segment splits into several
 * parts, dashed runs of consecutive parts at a sixth of the score.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Keywords
{
    public static class KeywordUtilities
    {
        public static IEnumerable<KeywordSourceInformation> ConvertDocumentIdentifierToKeyword(object result, string filepath, string docid, long score)
        {
            yield return new KeywordSourceInformation(docid, filepath, score, result);
            string[] parts = docid.Split('.');
            if (1 < parts.Length)
            {
                // Integer division: score 12 gives 12, then 6, then 2, while score 5 gives 5, 2,
                // 0.
                score /= 2;
                string @base = parts.Last();
                yield return new KeywordSourceInformation(@base, filepath, score, result);

                string[] subparts = new CamlNameConverter().ToCamlElements(@base).ToArray();

                if (1 < subparts.Length)
                {
                    score /= 3;

                    foreach (string subpart in GenerateDashedTuples(subparts))
                    {
                        yield return new KeywordSourceInformation(subpart, filepath, score, result);
                    }
                }
            }
        }

        private static IEnumerable<string> GenerateDashedTuples(IEnumerable<string> parts)
        {
            int count = parts.Count();
            // For parts p, q, r this yields p-q, q-r and p-q-r; with four or more parts some runs
            // repeat, as c-d does for a, b, c, d.
            for (int i = 1; i < count; i++)
            {
                yield return parts.Take<string>(i + 1).ToSeparatorList("-");
                foreach (string item in GenerateDashedTuples(parts.Skip<string>(i)))
                {
                    yield return item;
                }
            }
        }
    }
}

//EOF
