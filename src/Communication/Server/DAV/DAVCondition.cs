using System;
using System.Collections.Generic;
using System.Linq;
using Common.ParserFramework;
using Common.Tokenization;
using Common.Tokens;
using Communication.Interfaces.DAV;
using Communication.Server.DAV.Conditions;
using Communication.Server.DAV.Conditions.Elements;

namespace Communication.Server.DAV
{
    /// <summary>
    /// The If header of a request: its lists of state tokens and entity tags, each list untagged
    /// or tagged with a resource. Empty when the request has no If header.
    /// </summary>
    public class DAVCondition : IDAVCondition
    {
        private readonly List<TopLevelList> _lists;

        public DAVCondition()
            : this(Enumerable.Empty<TopLevelList>())
        {
        }

        internal DAVCondition(IEnumerable<TopLevelList> lists)
        {
            _lists = lists.ToList();
        }

        /// <summary>
        /// The lock tokens the lists name; a token under "Not" is not one the client holds.
        /// </summary>
        public IEnumerable<string> GetLockTokens() => _lists.SelectMany(l => l.GetAll()).OfType<StateToken>().Select(t => t.Value.Key);

        public string ToDebugString(int depth) => string.Join(Environment.NewLine, _lists.Select(l => l.ToDebugString(depth)));

        public override string ToString() => GetType().Name + "(" + string.Join(" ", GetLockTokens()) + ")";
    }

    /// <summary>
    /// Parses an If header (RFC 4918, 10.4) with the condition reduction rules.
    /// </summary>
    public class DAVConditionParser
    {
        private class ConditionReductionStack : ReductionStack
        {
            public ConditionReductionStack() : base(new ConditionRuleCollection())
            {
            }

            public override void Emit()
            {
            }
        }

        public DAVCondition Parse(string text)
        {
            // Coded URLs come out of the tokenizer as URL strings; the rules build them again from
            // their parts.
            var tokens = new TokenReader().Read(text)
                .Where(t => !(t is FileDelimiter))
                .Expand(t => typeof(UrlString).IsAssignableFrom(t), int.MaxValue)
                .ToArray();
            var stack = new ConditionReductionStack();
            for (int i = 0; i < tokens.Length; i++)
            {
                stack.Shift(tokens[i], i + 1 < tokens.Length ? tokens[i + 1] : null);
            }
            var lists = stack.OfType<TopLevelList>().ToList();
            if (lists.Count == 0 && tokens.Length != 0)
            {
                throw new DAVException(400, "E4330-21: DAV If header " + text + " was not accepted.");
            }
            return new DAVCondition(lists);
        }
    }
}
