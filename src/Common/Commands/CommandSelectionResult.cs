using System;

namespace Common.Commands
{
    /// <summary>
    /// One command that matches the words of a <see cref="CommandDictionary.Select"/>, with the rank
    /// of the match.
    /// </summary>
    public class CommandSelectionResult
    {
        /// <summary>
        /// The type entered for the command.
        /// </summary>
        public Type SyntaxType { get; private set; }

        /// <summary>
        /// How closely the words match the command; lower ranks match better.
        /// </summary>
        public Rank Rank { get; private set; }

        internal CommandSelectionResult(Type type, Rank rank)
        {
            SyntaxType = type;
            Rank = rank;
        }

        public override string ToString()
        {
            return SyntaxType.Name + " " + Rank;
        }
    }
}
