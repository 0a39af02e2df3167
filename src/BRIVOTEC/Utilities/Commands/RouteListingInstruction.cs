/*
 * Adapter command, run as r or routes, that prints the adapter's local address and description
 * followed by its routing table. It finishes synchronously.
 */
using System.Threading.Tasks;

namespace BRIVOTEC.Utilities.Commands
{
    using Common;
    using BRIVOTEC.Utilities.Abstract;

    [AdapterCommand("r", "routes")]
    internal class RouteListingInstruction : Instruction
    {
        protected override Task ExecuteOverride()
        {
            this.Print($"D4851-02: CUBE adapter {this.Adapter.LocalAddress?.ToString()} [{this.Adapter?.ToString()}] routing table:\n" + CubeMifResultFormatter.RoutesToDebugString(this.Adapter));
            return Task.FromResult(0);
        }
    }
}
