using System;
using System.Linq;

using Common.ParserFramework;
using Common.Tokenization.RuleSets;
using Common.Tokens;
using Common.Tokens.Xml;

namespace Common.Tokenization.Rules
{
    /// <summary>
    /// A reduction rule resposible for reducing XML within human readable documents.
    /// </summary>
    internal class XmlDocumentRule : ReductionRule
    {
        /// <summary>
        /// Collects entire XML documents within a document.  If XmlEndElement (an 
        /// ending/closing element) is at the top of the reduction stack, 
        /// search the entire stack for an opening XML element (non-empty) 
        /// that closes the document.
        /// </summary>
        /// <returns>Always <c>false</c>.</returns>
        public override bool Apply(ReductionStack s, object la)
        {
            var ts = (TokenizerReductionStack)s;

            // Detect end elements.
            if (!s.Match<XmlEndElement>(-1)) {
                // Work starts only when an end element is on top. Each closing tag triggers a
                // fresh scan.
                return false;
            }
            // Detect opening elements.
            int index = s.Count, i = index - 1, state = 1, end = int.MinValue;
            while (i > 0 && state != 0) {
                i--;
                // Match components of the sequence <OpeningElement> Content K+ <EndElement>.
                if (s.TryGet(i, out XmlNode node)) {
                    // Nested end elements deepen the count and non-empty openings reduce it. Empty
                    // (self-closing) elements are ignored.
                    if (node is XmlEndElement) state++;
                    else if (node is XmlElement && !((XmlElement)node).IsEmptyElement) state--;
                    // Matching opening element having closed the document, set the pointer 
                    // indicating absolute final position.
                    if (state == 0) end = i;
                }
            }
            // Convert the matched XML document.
            if (state == 0) {
                // Converted only if the count reached exactly zero during the scan.
                // Example: [<a>, <b>, </b>, </a>] gives end 0 and replaces 4 entries. Earlier
                // XmlDocumentTokens in the range go through Expand with no depth limit.
                var toProduce = new XmlDocumentToken(
                    ts.GetRange(end, index).OfType<Token>().Expand(
                        t => t == typeof(XmlDocumentToken), Int32.MaxValue
                    )
                );
                ts.Replace(index - end, toProduce);
                // End token collection automatically following creation of an XML document.
                ts.Emit();
            }
            // Returns false even after a conversion. The document is handed on through Emit rather
            // than as a reported reduction.
            return false;
        }
    }
}
