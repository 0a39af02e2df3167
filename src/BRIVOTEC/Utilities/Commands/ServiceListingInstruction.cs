/*
 * Adapter command, run as "s" or "services", that prints the adapter's service catalog as debug
 * text, or a warning when the adapter has no catalog.
 */
using Common;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Utilities.Abstract;

namespace BRIVOTEC.Utilities.Commands
{
    [AdapterCommand(new[] { "s", "services" })]
    public class ServiceListingInstruction : Instruction
    {
        protected override Task ExecuteOverride()
        {
            if (Adapter.TryGetService<IServiceCatalog>(out var catalog))
            {
                Print($"D4851-15: adapter [{Adapter}] service catalog:\n" + CubeMifResultFormatter.ServiceCatalogToDebugString(catalog));
            }
            else
            {
                Print(LogSeverity.warning, $"D4851-15: adapter [{Adapter}] service catalog unavailable.");
            }

            // The work is synchronous, so a task that has already completed is returned.
            return Task.FromResult(0);
        }
    }
}
