/*
 * Prints one line per process on the local machine, with the process ID right-aligned in eight
 * columns followed by the process name.
 */
#region using

using System;
using System.Threading.Tasks;

#endregion

namespace BRIVOTEC.Utilities.Commands
{
    [AdapterCommand("process-list", "ps")]
    class ProcessListInstruction : Abstract.Instruction
    {
        protected override System.Threading.Tasks.Task ExecuteOverride()
        {
            foreach (var item in System.Diagnostics.Process.GetProcesses())
            {
                this.Print(String.Format("[{0,8}] {1}", item.Id, item.ProcessName));
            }

            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
