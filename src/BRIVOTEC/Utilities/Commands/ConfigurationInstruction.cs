/*
 * Implements the "config" adapter command. It prints the adapter's local network name and public
 * key. When a service context is set, it also prints a debug dump of that context and the full
 * name and file location of the context's assembly.
 */
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BRIVOTEC.Utilities.Commands
{
    [AdapterCommand("config")]
    class ConfigurationInstruction : Abstract.Instruction
    {
        public static ConfigurationInstruction Parse(string[] arguments)
        {
            return new ConfigurationInstruction();
        }

        protected override Task ExecuteOverride()
        {
            var c = new
            {
                Adapter.LocalAddress.NetworkName,
                Adapter.LocalAddress.PublicKey
            };
            Print($"D5168-07: configuration status:\n{Common.ObjectDebugFormatter.ToDebugString(c)}");


            var sc = Context.ServiceContext;
            if (sc != null)
            {
                var t = new
                {
                    Assembly = sc.GetType().Assembly.GetName().FullName,
                    Location = sc.GetType().Assembly.Location
                };
                Print($"D5168-09: service context [{sc}]:\n{Common.ObjectDebugFormatter.ToDebugString(sc)}\n{Common.ObjectDebugFormatter.ToDebugString(t)}");
            }

            // All the work above runs synchronously, so an already completed task is returned.
            return Task.FromResult(0);
        }
    }
}
