using Common;
using Common.Tokenization;
using Common.Tokens;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Serialization.MIME
{
    public class HeaderParser
    {
        private IEnumerator<Token> _it;
        private Token _current;

        public HeaderParser(string value, bool omitwhitespace = true)
        {
            TokenReader tr = new TokenReader();
            tr.Settings.OmitWhitespace = omitwhitespace;
            // The first MoveNext only primes the enumerator with the first token. After the
            // second, _current holds that first token, since _current is always one MoveNext
            // behind the enumerator.
            _it = tr.Read(value).GetEnumerator();
            MoveNext();
            MoveNext();
        }
        
        /// <summary>
        /// Reads a token if the current token is of the given type, the token is discarded
        /// </summary>
        public bool TryRead<T>()
        {
            if(_current is T)
            {
                MoveNext();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads a token if the current token is of the given type, the token value is returned
        /// </summary>
        public bool TryRead<T>(out string value)
        {
            if (_current is T)
            {
                value = _current.Value;
                MoveNext();
                return true;
            }
            value = null;
            return false;
        }

        public string Read<T>()
        {
            if (_current is T)
            {
                var v = _current.Value;
                MoveNext();
                return v;
            }
            // The message shows _it.Current, which is the token after _current and not the one
            // that failed.
            throw new System.Exception($"[HeaderParser] expected [{typeof(T).Name}] got [{_it.Current}].");
        }

        public bool Match<T>()
        {
            return _current is T;
        }

        /// <summary>
        /// Parses name[=value] pairs until a token other than GeneralString appears. A name with no
        /// equals sign maps to an empty string. Value tokens are joined without separators up to
        /// ';' or end of input, and a repeated name adds to its values.
        /// </summary>
        public NameValueCollection ReadAttributes()
        {
            NameValueCollection nameValueCollection = new NameValueCollection();

            // continue to read attributes until we run into some token that is not GeneralString
            string atName;
            while(TryRead<GeneralString>(out atName))
            {
                List<string> atvalues = new List<string>();
       
                // check if this attribute has a value
                if (TryRead<EqualSign>())
                {
                    // append each token value to atvalue until end of string attribute marker or semicolon is encountered.
                    while (!Match<Semicolon>() && !Match<EndOfFile>())
                        atvalues.Add(Read<Token>());

                    // semicolons are optional
                    TryRead<Semicolon>();
                }

                nameValueCollection.Add(atName, atvalues.ToSeparatorList(""));
            }

            return nameValueCollection;
        }
        
        public Token ReadToken()
        {
            var t = _current;
            MoveNext();
            return t;
        }
       
        private bool MoveNext()
        {
            if(_it.MoveNext())
            {
                _current = _it.Current;
                return true;
            }
            // Past the end, _current stays an EndOfFile token rather than null, so Match and
            // TryRead stay usable.
            _current = new EndOfFile();
            return false;
        }
    }
}
