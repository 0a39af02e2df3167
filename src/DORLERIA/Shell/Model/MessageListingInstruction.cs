/*
 * Lists messages from the collections' message store using default reading parameters, prints them
 * through the instruction context, and keeps them in Result for callers.
 */
using DORLERIA.Publications.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;

using Common;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    [CommandName("message-listing", "ml")]
    public class MessageListingInstruction : InstructionModelAsync
    {

        public static MessageListingInstruction Parse(IEnumerable<string> tokens)
        {
            var argument = 1;
            var model = new MessageListingInstruction();

            foreach (var option in tokens)
            {
                // argument never leaves 1, so every token is rejected: options with E4530-09 and
                // plain arguments with E4530-10. Only an empty token list parses.
                switch (argument)
                {
                    case 1:
                        if (option.StartsWith("-"))
                        {
                            throw new ArgumentException($"E4530-09: option {option.Quote()} was not supported.");
                        }
                        else
                        {
                            throw new ArgumentException($"E4530-10: argument not supported.");
                        }
                }
            }

            return model;
        }

        public override async Task ExecuteAsync(IInstructionContext ic) 
        {

            var query = new MessageReadingParameters();
            var messages = await ic.Collections.Messages.Read(query);

            await ic.PrintMessages(messages, false);

            // Result is set only after printing completes, and it stays null if reading or
            // printing throws.
            this.Result = messages;
        }

        public MessageResultCollection Result { get; private set; }
    }
}
