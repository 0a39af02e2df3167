using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Common.Keywords;

namespace Common.Commands
{
    /// <summary>
    /// Finds command types by the leading words of a command. Each type is entered under the words
    /// of its class name, split into its camel-case humps once a trim suffix is cut off:
    /// CreateTableSyntax with the suffix "Syntax" is entered as "Create" "Table".
    /// </summary>
    /// <remarks>
    /// The words select every command whose name starts with them, word by word, ignoring case;
    /// a word may be an abbreviation of the name part it stands for ("exec" for "Execute"). The
    /// <see cref="Rank"/> of a match counts in First the characters the words lack from their name
    /// parts and in Remaining the name parts left after the words.
    /// </remarks>
    public class CommandDictionary
    {
        private static readonly CamlNameConverter _wordsplit = new CamlNameConverter();

        private readonly List<string> _names = new List<string>();
        private readonly Dictionary<string, int> _nameids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly CommandEntryCollection _entries = new CommandEntryCollection();
        private readonly List<string> _trimsuffixes = new List<string>();

        public CommandDictionary()
        {
        }

        /// <summary>
        /// Suffixes cut off the class names of the types added after this call.
        /// </summary>
        public void AddTrimSuffixes(params string[] suffixes)
        {
            _trimsuffixes.AddRange(suffixes);
        }

        public void AddTypes(IEnumerable<Type> types)
        {
            foreach (Type type in types)
            {
                string name = type.Name;

                string suffix = _trimsuffixes.FirstOrDefault(s => name.Length > s.Length && name.EndsWith(s, StringComparison.Ordinal));
                if (suffix != null)
                    name = name.Substring(0, name.Length - suffix.Length);

                _entries.Add(new CommandEntry(this, _wordsplit.ToCamlElements(name), type,
                    type.GetCustomAttribute<CommandSelectionPriorityAttribute>()));
            }
        }

        /// <summary>
        /// Enters the name parts (once each, ignoring case) and returns their ids.
        /// </summary>
        internal IEnumerable<int> AddNames(IEnumerable<string> names)
        {
            var ids = new List<int>();

            foreach (string name in names)
            {
                if (!_nameids.TryGetValue(name, out int id))
                {
                    id = _names.Count;
                    _names.Add(name);
                    _nameids.Add(name, id);
                }
                ids.Add(id);
            }

            return ids;
        }

        /// <summary>
        /// Selects the commands whose names start with the given words, among those the filter
        /// accepts (all, where it is null).
        /// </summary>
        public CommandSelection Select(IEnumerable<string> words, Predicate<CommandEntry> filter)
        {
            string[] list = words.ToArray();
            var results = new List<CommandSelectionResult>();

            foreach (CommandEntry entry in _entries)
            {
                if (list.Length > entry.IdList.Length || (filter != null && !filter(entry)))
                    continue;

                int lacking = 0;
                bool match = true;

                for (int i = 0; i < list.Length && match; i++)
                {
                    string part = _names[entry.IdList[i]];

                    match = part.StartsWith(list[i], StringComparison.OrdinalIgnoreCase);
                    lacking += part.Length - list[i].Length;
                }

                if (match)
                {
                    var rank = new Rank
                    {
                        First = lacking,
                        Remaining = entry.IdList.Length - list.Length,
                        Priority = entry.Priority
                    };
                    results.Add(new CommandSelectionResult(entry.SyntaxType, rank));
                }
            }

            return new CommandSelection(results);
        }
    }
}
