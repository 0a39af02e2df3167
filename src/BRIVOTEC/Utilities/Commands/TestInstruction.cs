/*
 * Implements the "test" console command. Parse treats each argument after the first as a test name
 * and rejects any argument starting with a dash. When no names were given, execution lists the
 * test names the context knows. Otherwise it runs each named test in order and awaits it before
 * starting the next, so an exception from one test stops the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRIVOTEC.Utilities.Abstract;
using Common;

namespace BRIVOTEC.Utilities.Commands
{
    /// <summary>
    /// A test point to run a named test.
    /// </summary>
    [AdapterCommand("test")]
    class TestInstruction : Instruction
    {
        /// <summary>
        /// The first element is skipped. For example, ["test", "a", "b"] gives TestNames a and b,
        /// while ["test", "-v"] throws.
        /// </summary>
        public static TestInstruction Parse(string[] arguments)
        {
            var ins = new TestInstruction();

            if (1 < arguments.Length)
            {
                foreach (var argument in arguments.Skip(1))
                {
                    if (argument.StartsWith("-"))
                    {
                        throw new ArgumentException($"E5209-16: option {argument.Quote()} was not supported.");
                    }
                    else
                    {
                        ins.TestNames.Add(argument);
                    }
                }
            }

            return ins;
        }

        public List<string> TestNames
        { get; } = new List<string>();

        /// <summary>
        /// An empty TestNames list means listing mode rather than running nothing.
        /// </summary>
        protected override async Task ExecuteOverride()
        {
            if (!TestNames.Any())
            {
                foreach (var name in Context.TestNames)
                {
                    Print($"D5209-15: {name}");
                }

            }
            else
            {
                foreach (var test in TestNames)
                {
                    Print($"M5209-15: execute test {test.Quote()} ...\n**********************************************************");
                    await Context.RunTest(test);
                }
            }
        }
    }
}
