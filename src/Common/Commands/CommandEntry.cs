using System;
using System.Linq;

namespace Common.Commands
{
    /// <summary>
    /// A CommandEntry holds information about one entry in the command extry in the CommandDictionary 
    /// class.
    /// </summary>
    public class CommandEntry
    {
        /// <summary>
        /// Array of ids corresponding to nameparts;
        /// </summary>
        internal int[] IdList { get; private set; }
        public string[] Prefix { get; private set; }
        public Type SyntaxType { get; private set; }
        public int Priority { get; private set; }

        internal CommandEntry(CommandDictionary parent, string[] nameparts, Type type, 
            CommandSelectionPriorityAttribute aprio)
        {
            // Registers the name parts with the parent dictionary, which hands back one id per
            // part. IdList therefore runs parallel to Prefix.
            IdList = parent.AddNames(nameparts).ToArray();
            // Keeps the caller's array itself, so later changes to it show through Prefix.
            Prefix = nameparts;
            SyntaxType = type;
            // When the attribute is absent the priority is 0.
            Priority = aprio == null ? 0 : aprio.Priority;
        }
    }

    /// <summary>
    /// A collection class for holding a list of CommandEntry objects.
    /// </summary>
    class CommandEntryCollection : System.Collections.Generic.List<CommandEntry>
    {
    }
}
