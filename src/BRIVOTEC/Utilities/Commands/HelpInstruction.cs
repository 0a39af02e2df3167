/*
 * Parses the help command and prints the help text for its optional topic argument.
 */
#region using

using System;

#endregion

namespace BRIVOTEC.Utilities.Commands
{
    [AdapterCommand("help", "?")]
    class HelpInstruction : Abstract.Instruction
    {
        public String Topic { get; set; }

        public static HelpInstruction Parse(string[] arguments)
        {
            var instruction = new HelpInstruction();

            if (arguments.Length > 1)
            {
                // Index 0 holds the command word, so the topic is the second argument; any later
                // arguments are ignored.
                instruction.Topic = arguments[1];
            }

            return instruction;
        }

        protected override System.Threading.Tasks.Task ExecuteOverride()
        {
            PrintHelpTopic(Topic);

            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
