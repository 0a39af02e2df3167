/*
 * Prints the current adapter's status: a header with its address, then its local, public and
 * default bindings, then its service catalog when the adapter offers one.
 */
#region using

using Common;

using BRIVOTEC.Converters;
using BRIVOTEC.Network;

using System.Linq;
using System.Threading.Tasks;

#endregion

namespace BRIVOTEC.Utilities.Commands
{
    /// <summary>
    /// Provides an instruction type that prints adapter status information
    /// </summary>
    [AdapterCommand("status", "s")]
    public class StatusInstruction : Abstract.Instruction
    {
        protected override Task ExecuteOverride()
        {
            this.Print("M5181-15: CUBE.NET adapter " +
                        this.Adapter.LocalAddress.ToPrintableString() + " [" + this.Adapter?.ToString() + "] status");

            // The three scopes are printed in this fixed order, and each binding line carries its
            // scope name.
            PrintBindings("local", this.Adapter.GetAdapterBindings(Network.Logical.Data.BindScope.Local));
            PrintBindings("public", this.Adapter.GetAdapterBindings(Network.Logical.Data.BindScope.Public));
            PrintBindings("default", this.Adapter.GetAdapterBindings(Network.Logical.Data.BindScope.Default));

            // A missing catalog service yields a warning, while a catalog that is present but
            // empty prints nothing.
            if (Adapter.TryGetService<Network.Abstract.IServiceCatalog>(out var catalog))
            {
                if (catalog.Names.Any())
                {
                    Print($@"D4851-15: adapter [{this.Adapter?.ToString()}] service catalog:
" + CubeMifResultFormatter.ServiceCatalogToDebugString(catalog));
                }
            }
            else
            {
                Print(LogSeverity.warning, $@"D4851-15: adapter [{this.Adapter?.ToString()}] service catalog unavailable.");
            }

            return Task.CompletedTask;
        }

        private void PrintBindings(string kind, System.Collections.Generic.IEnumerable<Network.Physical.Elements.AdapterData> bindings)
        {
            // Empty binding sets print no line, so a scope with nothing bound is absent from the
            // output.
            if (bindings.Any())
            {
                foreach (var item in bindings)
                {
                    // Each line shows the scope, the adapter address, local or remote, the
                    // endpoint count and the endpoints themselves.
                    this.Print($@"D5175-30: binding {kind.SQLIDQuote().PadRight(12)}{item.AdapterAddress?.ToString()} {(item.IsLocal ? "local " : "remote")} with {item.PhysicalEndpoints.Count} endpoint(s): {item.PhysicalEndpoints.ToSeparatorList()}");
                }
            }
        }
    }
}
