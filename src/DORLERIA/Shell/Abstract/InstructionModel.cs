/*
 * Lets synchronous instructions fit the asynchronous base: ExecuteAsync runs Execute on the
 * caller's thread, and Required throws ArgumentException with the message when its condition is
 * false.
 */
using System;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Abstract;

public abstract class InstructionModel : InstructionModelAsync
{
    public override async Task ExecuteAsync(IInstructionContext ic)
    {
        Execute(ic);
        await Task.FromResult(0);
    }

    public abstract void Execute(IInstructionContext ic);

    protected void Required(bool condition, string message)
    {
        if (!condition)
            throw new ArgumentException(message);
    }
}
