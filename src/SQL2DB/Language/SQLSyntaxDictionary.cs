/*
 * Maps keyword sequences to syntax classes, registering the types from SQLSyntaxTypeSet with the
 * "Syntax" suffix set for trimming. The parser queries it with the keywords read so far.
 */
using Common;
using Common.Commands;
using SQL2DB.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SQL2DB.Language
{
    /// <summary>
    ///   <para>Dictionary of all syntax builders within this component.</para>
    /// </summary>
    internal class SQLSyntaxDictionary: CommandDictionary
    {
        public SQLSyntaxDictionary(): base()
        {
            this.AddTrimSuffixes("Syntax");
            this.AddTypes(new SQLSyntaxTypeSet().GetTypes());
        }

        /// <summary>
        /// A conclusive selection gives its first result; an inconclusive one that still matches
        /// something gives the lowest-ranked type; no match sets null and returns false.
        /// </summary>
        public bool TryGetSyntax(IEnumerable<string> names, out Type syntaxtype)
        {
            var selection = this.Select(names, null);
            if (selection.IsConclusive)
                syntaxtype = selection.Results.First().SyntaxType!;
            else if (!selection.NoMatch)
            {
                syntaxtype = selection
                    .Results.OrderBy(e => e.Rank).Select(e => e.SyntaxType!).FirstOrDefault()!;
            }
            else
                syntaxtype = null!;
            return (null != syntaxtype);
        }
    }
}
