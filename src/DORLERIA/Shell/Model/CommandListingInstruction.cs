/*
 * Prints every registered command name, sorted by name, with the name of the type that declares
 * the member it maps to. Any arguments are ignored.
 */
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Shell.Commands;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DORLERIA.Shell.Model
{
    [CommandName("command-listing", "cl")]
    class CommandListingInstruction : InstructionModel
    {
        public static CommandListingInstruction Parse(IEnumerable<String> token)
        {
            return new CommandListingInstruction();
        }

        public override void Execute(IInstructionContext ic)
        {
            var builder = new StringBuilder();
            builder.AppendLine("-- command-listing:");

            // Sorting by key lists aliases of one command separately, each pointing to the same
            // type.
            foreach (var kvp in CommandParser.CommandMap.OrderBy(p => p.Key))
            {
                builder.AppendFormat("  {0,-30} -> {1}", kvp.Key, kvp.Value.DeclaringType.Name);
                builder.AppendLine();
            }

            ic.Print(builder.ToString());
        }
    }
}
