/*
 * Prints the contents of one or more paths as UTF-8 text or as a hex dump. Parse builds the path
 * list and flags. Execute opens each path through the instruction context, reads it fully and
 * prints it, and warns instead when a text file is empty.
 */
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;

using Common;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DORLERIA.Shell.Model
{
    [CommandName("print", "type", "cat")]
    public class PrintInstruction : InstructionModel
    {

        public List<PathSpecModel> PathList
        {
            get;
        }

        /// <summary>
        /// Applies to every path of the instruction, unlike the local flag, which Parse sets per
        /// path.
        /// </summary>
        public bool ShowHexDump
        {
            get;
            set;
        }

        public PrintInstruction()
        {
            this.PathList = new List<PathSpecModel>();

        }

        /// <summary>
        /// Adds a non-local path and returns the same instance so calls can be chained.
        /// </summary>
        public PrintInstruction WithPath(string path)
        {
            this.PathList.Add(new PathSpecModel(path, false));
            return this;
        }

        public static PrintInstruction Parse(IEnumerable<string> tokens)
        {
            var pathislocal = false;
            var model = new PrintInstruction();

            foreach (var token in tokens)
            {
                // Options depend on order: "-l" marks only the next path as local, so in "-l a b"
                // a is local and b is not. "-x" may appear anywhere.
                if (token.StartsWith("-"))
                {
                    switch (token)
                    {
                        case "-l":
                            pathislocal = true;
                            break;

                        case "-x":
                            model.ShowHexDump = true;
                            break;

                        default:
                            throw new ArgumentException($"E4522-01: option {token.Quote()} was not supported.");
                    }
                }
                else
                {
                    model.PathList.Add(new PathSpecModel(token, pathislocal));
                    // This reset is what limits -l to a single path.
                    pathislocal = false;
                }
            }

            return model;
        }

        public override void Execute(IInstructionContext ic)
        {

            foreach (var path in PathList)
            {
                // Each stream is disposed before the next path is opened; an exception on one path
                // ends the loop, so the remaining paths are not printed.
                using (var stream = ic.OpenFile(path, FileMode.Open, FileAccess.Read))
                {
                    if (!this.ShowHexDump)
                    {
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            var text = reader.ReadToEnd();

                            if (0 < text.Length)
                            {
                                ic.Print(text, Common.LogSeverity.unspecified);
                            }
                            else
                            {
                                this.Warning(true, "M4947-09: file is empty.");
                            }
                        }
                    }
                    else
                    {
                        // The hex dump is printed for empty files too; only the text branch warns.
                        ic.Print(HexDump.Convert(stream), Common.LogSeverity.unspecified);
                    }
                }
            }
        }
    }
}
