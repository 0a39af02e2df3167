using DORLERIA.Shell.Attributes;
using Common;
using DORLERIA.Shell.Abstract;
using DORLERIA.Interfaces;
using DORLERIA.Collections;

namespace DORLERIA.Shell.Model;

/// <summary>
/// Lists the lock entries; any tokens given are ignored.
/// </summary>
[CommandName("collection-locks","locks","lockinfo")]
class CollectionLocksInstruction
   : InstructionModelAsync
{   public static CollectionLocksInstruction Parse(IEnumerable<String> tokens)
    {   var result = new CollectionLocksInstruction();
        return result;
    }

    /// The ^LOCKS^ command lists the status of the lock-entries in the collection-manager.
    /// Usage: ^locks

    public override Task ExecuteAsync(IInstructionContext ic)
    {   var locks = ic.Collections.GetLockEntries();
        ic.PrintLockEntries(locks); 
        return Task.FromResult(0);
    }
}
