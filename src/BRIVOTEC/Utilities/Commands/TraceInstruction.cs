/*
 * Implements the "trace" console command. Parse sorts the arguments after the first into trace
 * flag names and the -c/--clear option, and any other dash option throws. Execution passes each
 * name to the context's SetTraceFlag together with the single Disable value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRIVOTEC.Utilities.Abstract;
using Common;

namespace BRIVOTEC.Utilities.Commands
{
    [AdapterCommand("trace")]
    class TraceInstruction : Instruction
    {
        /// <summary>
        /// One value covers all names, and the option's position does not matter: "-c a" and "a -c"
        /// both clear a.
        /// </summary>
        public bool Disable
        { get; set; }

        public List<string> TraceFlagsToSet { get; } = new List<string>();

        public static TraceInstruction Parse(string[] arguments)
        {
            var instruction = new TraceInstruction();

            foreach (var token in arguments.Skip(1))
            {
                if (token.StartsWith("-"))
                {
                    if (token == "-c" || token == "--clear")
                    {
                        instruction.Disable = true;
                    }
                    else
                    {
                        throw new ArgumentException($"E5190-05: unsupported option {token.Quote()}.");
                    }
                }
                else
                {
                    instruction.TraceFlagsToSet.Add(token);
                }
            }

            return instruction;
        }

        /// <summary>
        /// With no names nothing changes, even when -c was given; the method completes
        /// synchronously.
        /// </summary>
        protected override Task ExecuteOverride()
        {
            foreach (var name in TraceFlagsToSet)
            {
                Context.SetTraceFlag(name, Disable);
            }
            return Task.FromResult(0);
        }
    }
}
