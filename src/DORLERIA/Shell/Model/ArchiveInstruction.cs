/*
 * Holds the archive command: an output path spec and a list of input path specs. Parse reads the
 * tokens with a two-state machine. In state 1, '-l' sets a flag for the next output only and '-o'
 * moves to state 2, where the next token becomes the output.
 */
using DORLERIA.Collections;
using DORLERIA.Shell.Abstract;
using Common;

namespace DORLERIA.Shell.Model
{
    public class ArchiveInstruction : InstructionModelAsync
    {
        public PathSpecModel Output { get; set; }
        public List<PathSpecModel> Inputs { get; set; }

        public static ArchiveInstruction Parse(IEnumerable<string> tokens)
        {
            // Passed to the next output's PathSpecModel and cleared once that output is built.
            bool last = false;
            var instruction = new ArchiveInstruction();
            var state = 1;
            foreach (var t in tokens)
            {
                switch (state)
                {
                    case 1:
                        {
                            // Tokens that do not start with '-' change nothing in state 1.
                            if (t.StartsWith("-"))
                                switch (t)
                                {
                                    case "-l":
                                        last = true;
                                        break;

                                    case "-o":
                                        state = 2;
                                        break;

                                    default:
                                        // An unknown option stops parsing with an
                                        // ArgumentException.
                                        throw new ArgumentException($"E5050-01: option {t.Quote()} was not supported.");

                                }
                            break;
                        }

                    case 2:
                        {
                            // For example, the tokens "-l -o a.zip" give PathSpecModel("a.zip",
                            // true). A later '-o' replaces an earlier output, and if '-o' is the
                            // last token, Output stays null.
                            instruction.Output = new PathSpecModel(t, last) ;
                            last = false;
                            state = 1;
                            break;
                        }
                }
            }
            return instruction;
        }

        public override Task ExecuteAsync(IInstructionContext ic)
        {
            throw new NotImplementedException();
        }
    }
}
