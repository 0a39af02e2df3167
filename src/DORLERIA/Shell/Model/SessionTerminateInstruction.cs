/*
 * Implements the "exit" and "quit" commands: parsing ignores every token, and executing only sets
 * the context's WasTerminated flag.
 */
using System.Collections.Generic;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;

namespace DORLERIA.Shell.Model;

[CommandName("exit", "quit")]
internal class SessionTerminateInstruction : InstructionModel
{
    public static SessionTerminateInstruction Parse(IEnumerable<string> tokens)
    {
        return new SessionTerminateInstruction();
    }

    public override void Execute(IInstructionContext ic)
    {
        ic.WasTerminated = true;
    }
}
