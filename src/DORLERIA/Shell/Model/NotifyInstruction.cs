/*
 * Raises a notification through the notification dispatcher, using a kind, an optional instance
 * and optional content parsed from the command line.
 */
using DORLERIA.Notifications;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;

using Common;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace DORLERIA.Shell.Model
{
    [CommandName("notify")]
    public class NotifyInstruction : InstructionModelAsync
    {
        public NotifyInstruction()
        {
            // This kind is used when no plain token overrides it.
            this.Kind = "dorleria:notification:default";
        }

        public static NotifyInstruction Parse(IEnumerable<string> tokens)
        {
            // argument is the parser state: 1 reads options or the kind, 2 takes the next token as
            // Instance, and 3 takes it as Content, after which the state returns to 1.
            var argument = 1;
            var model = new NotifyInstruction();

            foreach (var token in tokens)
            {
                switch (argument)
                {
                    case 1: // kind

                        if (token.StartsWith("-"))
                        {
                            switch (token)
                            {
                                // Example: "alert -u host1 -c text" sets Kind to alert, Instance
                                // to host1 and Content to text. When -u or -c is the last token,
                                // its value stays null.
                                case "-u": argument = 2; break;
                                case "-c": argument = 3; break;
                                default:
                                    throw new ArgumentException($"E5096-18: option {token.Quote()} was not supported.");
                            }
                        }
                        else
                        {
                            // Plain tokens do not accumulate; the last one wins.
                            model.Kind = token;
                        }

                        break;

                    case 2: // instance

                        model.Instance = token;
                        argument = 1;
                        break;

                    case 3: // content

                        model.Content = token;
                        argument = 1;
                        break;

                }
            }

            return model;
        }

        public string Kind
        {
            get; 
            set;
        }

        public string Instance
        {
            get;
            set;
        }

        public string Content
        {
            get;
            set;
        }

        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            // All three values are passed as they are, including a null Instance or Content.
            await NotificationDispatcher.Raise(this.Kind, this.Instance, this.Content);
        }
    }
}
