/*
 * Lists the mounted collections of the workspace, either as the status of each collection entry
 * or, with -m, as the mount records read from the mount-manager service.
 */
using DORLERIA.Shell.Attributes;
using Common;
using System.Runtime;
using DORLERIA.Shell.Abstract;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Interfaces;

namespace DORLERIA.Shell.Model;

[CommandName("collection-listing", "lscol")]
public class CollectionListingInstruction
   : InstructionModelAsync
{   public Boolean UseMountTable
    {   get; set;
    }

    /// <summary>
    /// Only the -m switch is accepted; any other token, including a plain argument, throws.
    /// </summary>
    public static CollectionListingInstruction Parse(IEnumerable<String> tokens)
    {   var result = new CollectionListingInstruction();

        foreach (var t in tokens)
        {   if (t == "-m")
            {   result.UseMountTable = true;
            }
            else
            {   throw new ArgumentException($"E4939-01: command switch {t.Quote()} was not supported.");
            }
        }

        return result;
    }

    /// The ^LSCOL^ command lists the collections available in the workspace, i.e. those collections that are mounted.
    ///
    /// The method operates either by listing the status of the collection-entries, or by reading the mount-records from the
    /// mount-manager.

    public override async Task ExecuteAsync(IInstructionContext ic)
    {   if (this.UseMountTable)
        {   var table = await this.ExecuteMountTableListing(ic);
            ic.PrintMountTable(table);
        }
        else
        {   var entries = ic.Collections.Entries.ToList();
            // An empty list prints a hint instead of an empty status table.
            if (entries.Count == 0)
            {   ic.Print($"M4336-24: no collections available, use mount command.");
            }
            else
            {   ic.PrintCollectionStatus(entries.Select(e => e.Status));
            }
        }
    }

    /// <summary>
    /// Passes no query. A workspace without the mount-manager service makes the listing fail with
    /// NotSupportedException instead of printing an empty table.
    /// </summary>
    private async Task<MountTableRecord[]> ExecuteMountTableListing(IInstructionContext ic)
    {   if (! ic.Collections.TryGetService(out IMountManager? manager)) throw new NotSupportedException("E4938-21: mount-manager unavailable.");
        return await manager!.ReadMountRecords(null);
    }
}
