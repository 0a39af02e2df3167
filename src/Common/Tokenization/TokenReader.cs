using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

using Common.ParserFramework;
using Common.Tokenization.Attributes;
using Common.Tokenization.RuleSets;
using Common.Tokens;

namespace Common.Tokenization
{
    /// <summary>
    /// Splits a text into tokens by the regular expressions of the token classes in
    /// <see cref="Common.Tokens"/> (<see cref="RegularExpressionAttribute"/>). The tokens run from
    /// <see cref="StartOfFile"/> to <see cref="EndOfFile"/>, each with its location.
    /// </summary>
    /// <remarks>
    /// At each position the match of the highest priority wins, and among equal priorities the
    /// longest; where none matches, the character is an <see cref="UnidentifiedToken"/>. A quote
    /// starts a <see cref="QuotedString"/> up to its closing quote, reading the quote's escape
    /// (a <see cref="NonDefault"/> class) inside it, and "/*" starts a
    /// <see cref="MultiLineCComment"/> up to "*/". A quote or comment start that is never closed
    /// is read as a token of its own. The rule set <see cref="DefaultRuleSetWithXml"/> then joins
    /// these atomic tokens into composite ones (URLs, dotted, dashed and path strings, ...).
    /// </remarks>
    public class TokenReader
    {
        private static readonly Lazy<TokenPattern[]> _patterns = new Lazy<TokenPattern[]>(ValidatePatterns);

        public TokenReaderSettings Settings { get; } = new TokenReaderSettings();

        public IEnumerable<Token> Read(string text)
        {
            IEnumerable<Token> tokens = Reduce(ReadAtomic(new Cursor(text)), new DefaultRuleSetWithXml());

            foreach (Token token in tokens)
            {
                // The rules see the whitespace; whitespace inside strings, comments and composite
                // tokens stays in their text.
                if (Settings.OmitWhitespace && token is Whitespace)
                    continue;

                yield return token;
            }
        }

        private static IEnumerable<Token> ReadAtomic(Cursor cursor)
        {
            yield return new StartOfFile().WithLocation(cursor.GetLocation(0));

            while (!cursor.AtEnd)
            {
                Token token = ReadToken(cursor, null);

                if (token is Quote quote)
                    token = ReadQuotedString(cursor, quote);
                else if (token is MultiLineCCommentInitiator)
                    token = ReadComment(cursor, token);

                yield return token;
            }

            yield return new EndOfFile().WithLocation(cursor.GetLocation(0));
        }

        /// <summary>
        /// Shifts each token up to the <see cref="EndOfFile"/> onto a reduction stack, with the
        /// token after it as lookahead, and hands on the tokens the rules emit; those left on the
        /// stack follow at the end.
        /// </summary>
        private static IEnumerable<Token> Reduce(IEnumerable<Token> tokens, ReductionRuleCollection rules)
        {
            var stack = new TokenizerReductionStack(rules);
            Token previous = null;

            foreach (Token token in tokens)
            {
                if (previous != null)
                {
                    stack.Shift(previous, token);

                    foreach (Token emitted in stack.TakeEmitted())
                        yield return emitted;
                }

                previous = token;
            }

            stack.Emit();

            foreach (Token emitted in stack.TakeEmitted())
                yield return emitted;

            yield return previous;
        }

        private static Token ReadQuotedString(Cursor cursor, Quote quote)
        {
            Cursor.Mark mark = cursor.Save();
            Type escape = quote.GetEscapeQuote().GetType();
            var tokens = new List<Token> { quote };

            while (!cursor.AtEnd)
            {
                Token token = ReadToken(cursor, escape);
                tokens.Add(token);

                if (token is Quote closing && quote.IsClosingQuote(closing))
                    return QuotedString.Create(tokens);
            }

            cursor.Restore(mark);
            return quote;
        }

        private static Token ReadComment(Cursor cursor, Token initiator)
        {
            Cursor.Mark mark = cursor.Save();
            var tokens = new List<Token> { initiator };

            while (!cursor.AtEnd)
            {
                Token token = ReadToken(cursor, null);
                tokens.Add(token);

                if (token is MultiLineCCommentTerminator)
                    return new MultiLineCComment(tokens);
            }

            cursor.Restore(mark);
            return initiator;
        }

        /// <summary>
        /// Reads one token at the cursor; the NonDefault class <paramref name="context"/> takes part
        /// as well.
        /// </summary>
        private static Token ReadToken(Cursor cursor, Type context)
        {
            TokenPattern best = null;
            Match bestmatch = null;

            foreach (TokenPattern pattern in _patterns.Value)
            {
                if (pattern.IsNonDefault && pattern.Type != context)
                    continue;

                Match match = pattern.Expression.Match(cursor.Text, cursor.Position);
                if (!match.Success || match.Length == 0)
                    continue;

                if (best == null || pattern.Priority > best.Priority ||
                    (pattern.Priority == best.Priority && match.Length > bestmatch.Length))
                {
                    best = pattern;
                    bestmatch = match;
                }
            }

            Token token;
            int length;
            if (best == null)
            {
                length = 1;
                token = new UnidentifiedToken(cursor.Text.Substring(cursor.Position, length));
            }
            else
            {
                length = bestmatch.Length;
                token = ((Token)Activator.CreateInstance(best.Type)).AssignMatch(bestmatch);
            }

            token.WithLocation(cursor.GetLocation(length));
            cursor.Advance(length);

            return token;
        }

        private static TokenPattern[] ValidatePatterns()
        {
            var patterns = new List<TokenPattern>();

            foreach (Type type in typeof(Token).Assembly.GetTypes())
            {
                if (type.IsAbstract || !type.IsSubclassOf(typeof(Token)))
                    continue;

                var attribute = type.GetCustomAttribute<RegularExpressionAttribute>();
                if (attribute != null)
                    patterns.Add(new TokenPattern(type, attribute));
            }

            return patterns.ToArray();
        }

        private sealed class TokenPattern
        {
            public Type Type { get; }
            public Regex Expression { get; }
            public int Priority { get; }
            public bool IsNonDefault { get; }

            public TokenPattern(Type type, RegularExpressionAttribute attribute)
            {
                Type = type;
                // \G anchors the match at the position given to Match.
                Expression = new Regex(@"\G(?:" + attribute.Expression + ")", RegexOptions.CultureInvariant);
                Priority = attribute.Priority;
                IsNonDefault = typeof(NonDefault).IsAssignableFrom(type);
            }
        }

        /// <summary>
        /// The read position in the text, with its zero-based line and column.
        /// </summary>
        private sealed class Cursor
        {
            public struct Mark
            {
                public int Position, Line, Column;
            }

            private Mark _mark;

            public string Text { get; }
            public int Position => _mark.Position;
            public bool AtEnd => _mark.Position >= Text.Length;

            public Cursor(string text)
            {
                Text = text;
            }

            public Mark Save() => _mark;

            public void Restore(Mark mark) => _mark = mark;

            public ITokenLocation GetLocation(int length)
            {
                return new Location
                {
                    StartPosition = _mark.Position,
                    EndPosition = _mark.Position + length,
                    Line = _mark.Line,
                    Column = _mark.Column
                };
            }

            /// <summary>
            /// "\r\n", "\n" and "\r" each end a line.
            /// </summary>
            public void Advance(int length)
            {
                for (int end = _mark.Position + length; _mark.Position < end; _mark.Position++)
                {
                    char c = Text[_mark.Position];
                    bool crlf = c == '\r' && _mark.Position + 1 < Text.Length && Text[_mark.Position + 1] == '\n';

                    if (c == '\n' || (c == '\r' && !crlf))
                    {
                        _mark.Line++;
                        _mark.Column = 0;
                    }
                    else
                        _mark.Column++;
                }
            }
        }

        private sealed class Location : ITokenLocation
        {
            public string BaseURI { get; set; }
            public int StartPosition { get; set; }
            public int EndPosition { get; set; }
            public int Line { get; set; }
            public int Column { get; set; }
        }
    }

    /// <summary>
    /// Settings of a <see cref="TokenReader"/>.
    /// </summary>
    public class TokenReaderSettings
    {
        /// <summary>
        /// Leaves whitespace and line breaks out of the tokens read; <b>true</b> by default.
        /// </summary>
        public bool OmitWhitespace { get; set; } = true;
    }
}
