using System.Collections.Generic;

namespace Common.Tokens
{
    /// <summary>
    /// Extensions on token sequences.
    /// </summary>
    public static class TokenExtensions
    {
        /// <summary>
        /// Replaces each composite token whose type the selector names by its elements, down to the
        /// given depth; a null selector names none.
        /// </summary>
        public static IEnumerable<Token> Expand(this IEnumerable<Token> tokens, TypeSelector expand, int depth = 1)
        {
            foreach (Token token in tokens)
            {
                if (depth > 0 && expand != null && token is Composite composite && expand(token.GetType()))
                {
                    foreach (Token element in composite.Elements.Expand(expand, depth - 1))
                        yield return element;
                }
                else
                    yield return token;
            }
        }
    }
}
