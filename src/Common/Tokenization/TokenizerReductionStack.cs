using System;
using System.Collections.Generic;
using System.Linq;

using Common.ParserFramework;
using Common.Tokens;

namespace Common.Tokenization
{
    /// <summary>
    /// The reduction stack of the <see cref="TokenReader"/>: its entries are tokens, and those
    /// emitted wait in order until the reader takes them.
    /// </summary>
    public class TokenizerReductionStack : ReductionStack
    {
        private readonly List<Token> _emitted = new List<Token>();

        public TokenizerReductionStack(ReductionRuleCollection rules) : base(rules)
        {
        }

        /// <summary>
        /// Replaces the <paramref name="count"/> topmost tokens by one composite token of type
        /// <typeparamref name="T"/> made of them.
        /// </summary>
        public void ConvertRight<T>(int count) where T : Composite
        {
            Token[] tokens = GetRange(-count, 0).OfType<Token>().ToArray();

            Replace(count, Activator.CreateInstance(typeof(T), new object[] { tokens }));
        }

        public override void Emit()
        {
            _emitted.AddRange(this.OfType<Token>());
            PopRight(Count);
        }

        /// <summary>
        /// Takes the tokens emitted so far.
        /// </summary>
        internal Token[] TakeEmitted()
        {
            Token[] tokens = _emitted.ToArray();
            _emitted.Clear();

            return tokens;
        }
    }
}
