/*
 * Adapter command, run as c or connections, that prints the adapter's local address, its
 * description and the connection list from CubeMifResultFormatter. It finishes synchronously.
 */
using System.Threading.Tasks;

namespace BRIVOTEC.Utilities.Commands
{
    using Common;
    using BRIVOTEC.Utilities.Abstract;

    [AdapterCommand("c", "connections")]
    internal class ConnectionListingInstruction : Instruction
    {
        protected override Task ExecuteOverride()
        {
            this.Print($"D4851-01: CUBE adapter {this.Adapter.LocalAddress?.ToString()} [{this.Adapter?.ToString()}] connections:\n" + CubeMifResultFormatter.ConnectionsToDebugString(this.Adapter));
            return Task.FromResult(0);
        }
    }
}
