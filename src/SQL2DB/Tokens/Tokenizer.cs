using System;
using System.Linq;
using System.Text.RegularExpressions;
using SQL2DB.Exceptions;
using SQL2DB.Parser;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using Common;

namespace SQL2DB.Tokens
{
    // U2421-03: Write a major rev on the tokenizer.
    // U3663-13: The front SQL files appear to comply with custom variants of the syntax. Set a custom dump command.
    // U4403-07: Need to enable syntax by using tokens, for #search, #value and the like.
    internal class Tokenizer
    {
        #region Member variables

        /// <summary>
        /// Represent the file part of the new source location tokens. Only free-form text can be added.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// The raw SQL source being parsed for tokens.
        /// </summary>
        private string _text;

        /// <summary>
        /// The raw SQL source code being tokenized.
        /// </summary>
        public string Text { get { return _text; } }

        /// <summary>
        /// The next token.
        /// </summary>
        private Token _next;

        /// <summary>
        /// The current parsing character position.
        /// </summary>
        private int _charpos;

        /// <summary>
        /// Specify if the tokenization process illustrates tokenization tokens and what triggers the match.
        /// </summary>
        public bool Verbose { get; set; }

        #endregion

        #region Private static members

        private static string _splitpattern;
        private static RegexOptions _rxoptions;
        private static List<Type> _tokentypes;
        private static List<Type> _keywordtypes;
        private static Regex _rxsplit;
        private static Regex _rxkeywords;

        #endregion

        #region Constructor

        /// <summary>
        /// Token types are linked to regex groups by name: a group name that matches a non-abstract
        /// Token class in this namespace becomes a token type, so renaming either side breaks the
        /// link.
        /// </summary>
        static Tokenizer()
        {
            // U2388-15: T12800: The pattern was incomplete. Had to make case-insensitive.
            _splitpattern =
                // U2421-04: BuiltInVariable must be before VariableOrParameter to capture the two "@" characters in top of tables.
                @"(?<BuiltInVariable>@@[a-z][a-z\d]*)|" +
                @"(?<VariableOrParameter>@[a-z][a-z\d]*)|" +
                // T2646-15: Single quote comment handling.
                @"(?<QuotedString>\'(?<qs>[^\']*(\'\'[^\']*)*)\')|" +
                // U4400-13: New quoted identifier pattern.
                @"(?<QuotedIdentifier>\[(?<qi>[^\]]*)\])|" +
                // U2664-45: New tokenizing rules.
                @"(?<Identifier>[a-z][a-z0-9_]*)|" +
                // U2644-01: Need to handle 0x1000 notation.
                $@"(?<BinaryValue>0x[0-9A-Fa-f]+)|" +
                // U3246-12: Code sanity requirement. Must now log parsing exceptions.
                @"(?<Number>[0-9]+)|" +
                @"(?<CommentBegin>\/\*)|" +
                @"(?<CommentEnd>\*\/)|" +
                @"(?<CommentSingle>\-\-.*)|" +
                @"(?<Inequality>\<\>)|" +
                @"(?<Divide>\/)|" +
                @"(?<BracketOpen>\()|" +
                @"(?<BracketClose>\))|" +
                @"(?<Multiply>\*)|" +
                @"(?<Plus>\+)|" +
                @"(?<Minus>\-)|" +                
                // T12000: Handle the % of sysedi.sp_2_idGet.
                @"(?<Modulo>\%)|" +
                @"(?<Dot>\.)|" +
                @"(?<Equality>=)|" +
                @"(?<LessEqual>\<\=)|" +
                @"(?<Less>\<)|" +
                @"(?<GreaterEqual>\>\=)|" +
                @"(?<Greater>\>)|" +
                // T2644-01: Bitwise operators.
                @"(?<BitwiseOR>\|)|" +
                @"(?<BitwiseAND>\&)|" +
                @"(?<BitwiseNOT>\~)|" +
                @"(?<EndOfStatement>\;)|" +
                @"(?<Comma>,)|" +
                @"(?<Colon>:)|" +
                // U4403-07: Hash symbol must be appended.
                @"(?<HashSymbol>#)|" +
                @"(?<LineBreak>\n|\r\n)|" +
                @"(?<Space>\s+)|" +
                @"(?<Unexpected>.)";

            // U2663-09: Backup steps for Tokenizer: Extend the RegEx options parameter.
            // T2663-32: Imagine SQL keywords are case insensitive.
            _rxoptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

            // The list follows the group order of the pattern, and ParseText takes the first group
            // that succeeded.
            _tokentypes = new List<Type>();
            _keywordtypes = new List<Type>();

            _rxsplit = new Regex(_splitpattern, _rxoptions);
            _rxkeywords = null;

            Assembly assembly = typeof(Token).Assembly;

            // CREATE: Token type matches.
            foreach (string name in _rxsplit.GetGroupNames())
            {
                // Groups with no class of the same name, such as LineBreak, Space, CommentSingle,
                // Unexpected, qs, qi and the numbered groups, give null and are skipped.
                Type type = assembly.GetType(typeof(Token).Namespace + "." + name);
                if (type != null)
                    _tokentypes.Add(type);
            }

            // CREATE: Keywords regular expression.
            string keywordpattern = string.Empty;
            foreach (Type type in assembly.GetTypes())
            {
                // Abstract bases such as Keyword and DataTypeName are never emitted as tokens.
                if (type.IsAbstract) continue;
                if (!type.IsDerivedFrom(typeof(Token))) continue;

                string name = type.Name;
                bool iskeyword = type.IsDerivedFrom(typeof(Keyword));
                bool isdatatype = type.IsDerivedFrom(typeof(DataTypeName));
                if (iskeyword || isdatatype)
                {
                    if (0 < keywordpattern.Length)
                        keywordpattern += "|";

                    // The class name is used both as the group name and as the literal text to
                    // match.
                    keywordpattern += (@"(?<" + type.Name + @">" + type.Name + @")");
                    _keywordtypes.Add(type);
                }
            }

            // Anchored with ^ and $, so a keyword matches only the whole identifier; SELECTX stays
            // an Identifier.
            _rxkeywords = new Regex(@"^(" + keywordpattern + @")$", _rxoptions);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Tokenizer"/> class.
        /// </summary>
        public Tokenizer(string text, string filename = null)
        {
            _text = text;
            _next = new StartOfFile();

            // Locations always carry a file name, a placeholder when none is given.
            FileName = filename ?? "(unnamed-source-file)";
        }

        /// <summary>
        /// Current token.
        /// </summary>
        public Token Current { get { return _next; } }

        /// <summary>
        /// Gets the source location of the curent token parsed.
        /// </summary>
        /// <value>
        /// The source location.
        /// </value>
        public SourceLocation SourceLocation { get { return _next?.Location ?? GetLocation(); } }

        #endregion
        #region Parsing methods

        private List<Token> _tokens = new List<Token>();
        private int _linenumber = 1;
        private int _columnnumber = 1;

        public Token Read()
        {
            // The whole text is tokenized on the first Read; later calls only take tokens off the
            // list.
            if (_next is StartOfFile)
                ParseText();

            Token token = _next;

            // Read returns the old current token and moves the next one up, so the first call
            // returns the StartOfFile token.
            if (_tokens.Any())
            {
                _next = _tokens[0];
                _tokens.RemoveAt(0);
                return token;
            }

            // Once the list is empty a new EndOfFile becomes current, and every later Read returns
            // an EndOfFile again.
            _next = new EndOfFile();
            _next.Location = this.GetLocation();
            return token;
        }

        /// <summary>
        /// Read a token if it is of the given type.
        /// </summary>
        public bool Read(Type tokentype)
        {
            // IsDerivedFrom is applied to the current token's type, so a base type such as Keyword
            // matches any keyword.
            if (Current.GetType().IsDerivedFrom(tokentype))
            {
                Read();
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool Match(Type tokentype)
        {
            return tokentype.IsAssignableFrom(Current.GetType());
        }

        public void PutBack(Token token)
        {
            // The current token goes back to the front of the queue and the given token becomes
            // current; a PutBack after a Read therefore restores the order.
            _tokens.Insert(0,_next);                
            _next = token;
        }

        private void AddToken(Token token)
        {
            _tokens.Add(token);
        }

        private void ParseText()
        {
            // Removes comment blocks.
            bool incomment = false;

            int pos = 0;
            Match match;
            while ((match = _rxsplit.Match(_text, pos)).Success)
            {
                pos = match.Index + match.Length;

                // Inside a block comment, a match that runs past a closing marker is scanned again
                // one character further on, so the marker is still seen.
                if (incomment && match.Value.IndexOf("*/", StringComparison.Ordinal) > 0)
                {
                    ++_columnnumber;
                    pos = match.Index + 1;
                    continue;
                }
                // The Space group also matches newlines, but LineBreak is tested first; a break
                // folded into a wider Space match still does not advance the line count.
                if (match.Groups["LineBreak"].Success)
                {
                    ++_linenumber;
                    _columnnumber = 1;
                    continue;
                }

                if (match.Groups["Space"].Success) 
                {
                    _columnnumber += match.Length;
                    continue; 
                }

                // An unexpected character inside a block comment is ignored; outside one it stops
                // tokenizing, with its location attached to the current token.
                if (match.Groups["Unexpected"].Success)
                {
                    if (incomment) continue;

                    _next.Location = new SourceLocation(FileName, match.Index, _linenumber, _columnnumber);
                    throw new ParserException("E2422-22: SQL unexpected token " + match.Value.Quote() + ".");
                }
                                
                // T10400: Single token comment.
                if (match.Groups["CommentSingle"].Success)
                {
                    // A -- comment runs to the end of the line and yields no token.
                    _columnnumber += match.Length;
                    continue;
                }

                // @ Prepare locations for the incoming token.
                _columnnumber += match.Length;
                // The location is set to the start of the match, so a token created below gets its
                // start index, but its column already counts the match length.
                _charpos = match.Index;

                // U2663-10: Select the main token type.
                bool success = false;
                foreach (Type tokentype in _tokentypes)
                {
                    Type actualtokentype = tokentype;
                    if (match.Groups[tokentype.Name].Success)
                    {
                        if (!incomment)
                        {
                            if (tokentype == typeof(CommentBegin))
                                incomment = true;
                            else
                            {
                                // Identifiers that are keywords or type names become those tokens;
                                // others stay Identifier.
                                if (tokentype == typeof(Identifier))
                                    actualtokentype = GetKeywordTokenType(match.Value) ?? tokentype;
                                AddToken(CreateToken(actualtokentype, match));
                            }
                        }
                        else
                        {
                            if (tokentype == typeof(CommentEnd))
                                incomment = false;
                        }

                        success = true;

                        // U2420-03: Follow streamed approach. Force break out of type loop as soon as identified.
                        break;
                    }
                }

                // U4403-07: Must be able to throw an exception if arrived here with nothing found.
                if (!success)
                {
                    // Reached only when a group that is neither skipped above nor a token class
                    // succeeds.
                    throw new ParserException("E4403-09: unable to parse " + match.Value.Quote() + ", are you missing a token type?");
                }

                // The token is at this location after the match.
                _charpos = match.Index + match.Length;
            }                     
        }

        private Type GetKeywordTokenType(string keyword)
        {
            // The regex tests the whole word first, then the list is searched case-insensitively
            // for the class.
            if (_rxkeywords.IsMatch(keyword))            
                foreach (Type type in _keywordtypes)
                    if (string.Compare(type.Name, keyword, true) == 0)
                        return type;            
            return null;
        }

        private Token CreateToken(Type type, Match match)
        {
            // Each token class needs a public parameterless constructor; without one
            // GetConstructor returns null and the call throws.
            Token token = (Token)type.GetConstructor(new Type[0]).Invoke(new object[0]);
            token.AssignMatch(match);
            token.Location = GetLocation();
            return token;
        }

        private SourceLocation GetLocation()
        {
            return new SourceLocation(FileName, _charpos, _linenumber, _columnnumber);
        }

        #endregion        
    }
}
