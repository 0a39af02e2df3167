/*
 * Shows help text for the shell: Parse keeps the first token as the topic, and Execute loads the
 * matching embedded text resource and prints it. A topic that names a registered command is first
 * mapped to that command's first declared name, so aliases share one help resource. A resource
 * that cannot be loaded is logged and produces no output.
 */
using DORLERIA.Shell.Commands;

namespace DORLERIA.Shell.Model
{
    using Attributes;
    using Abstract;

    using Common;
    
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    [CommandName("help")]
    internal class HelpInstruction : InstructionModel
    {

        /// <summary>
        /// Tokens after the first are ignored; with no tokens Topic stays null and the general help
        /// is loaded.
        /// </summary>
        public static HelpInstruction Parse(IEnumerable<string> tokens)
        {

            return new HelpInstruction()
            {
                Topic = tokens.FirstOrDefault(),
            };
        }

        public string Topic { get; set; }

        public override void Execute(IInstructionContext ic)
        {

            var text = LoadHelpText(topic: Topic);

            if (null != text)
            {
                ic.Print(text, Common.LogSeverity.unspecified);
            }
        }

        public static string LoadHelpText(string topic = null)
        {

            string contents;
            var sc = Assembly.GetExecutingAssembly();

            topic = TranslateTopic(topic);

            try
            {
                // A null topic gives "help.txt", and topic "print" gives "help.print.txt".
                var resourcename = "help" + (null == topic ? null : ("." + topic)) + ".txt";

                using (var stream = new StreamReader(sc.GetResourceStream(resourcename)))
                {
                    contents = stream.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                // Any failure in lookup or reading is logged as a warning and becomes a null
                // result, which Execute treats as nothing to print.
                ex = ex.PruneToSignificant();
                Common.Log.Warning("M4423-01: help topic " + topic.Quote() + " unavailable.", ex);
                contents = null;
            }

            return contents;
        }

        private static string TranslateTopic(string topic)
        {

            // Only topics found in the command map are translated; unknown topics pass through
            // unchanged so they can still match a resource directly.
            if (null != topic && CommandParser.CommandMap.TryGetValue(topic, out var methodinfo))
            {
                topic = CommandParser.GetCommandNames(methodinfo.DeclaringType).FirstOrDefault() ?? topic;
            }

            return topic;
        }
    }
}
