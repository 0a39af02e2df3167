/*
 * Turns slash-separated text into a query path with one segment per part. Blank text gives an
 * empty path, and "a//b" yields three segments with an empty middle one.
 */
using MIF.Data;
using System.Collections.Generic;
using System.Linq;

namespace MIF
{
    /// <summary>
    /// This type-converter handles parsing of MIF query expressions
    /// </summary>
    public class MIQueryParser
    {
        public MIQuery Parse(string text)
        {
            return new MIQuery()
            {
                Path = ParsePath(text).ToList(),
            };
        }
        public IEnumerable<MISegment> ParsePath(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
                return text.Split('/').Select(p => new MISegment(p));
            return [];
        }
    }
}
