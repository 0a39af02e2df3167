/*
 * Queries the service status of nodes whose known addresses match the arguments. Each argument is
 * matched as a prefix against the address string or network name of every address the address
 * manager holds. The matches are deduplicated, and one status request per address is sent in
 * parallel. Each reply is printed with its status code, or as a warning when it has another type.
 * When nothing matches, the help topic for service is printed instead.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Common;

using BRIVOTEC.Components;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;

#endregion

namespace BRIVOTEC.Utilities.Commands
{
    [AdapterCommand("service", "ss")]
    class ServiceStatusInstruction : Abstract.Instruction
    {
        public List<String> Addresses { get; } = new List<String>();

        #region Instance
        public static ServiceStatusInstruction Parse(string[] arguments)
        {
            var instruction = new ServiceStatusInstruction();

            if (arguments.Length > 1)
            {
                instruction.Addresses.AddRange(arguments.Skip(1));
            }

            return instruction;
        }
        #endregion

        #region Methods
        protected override async Task ExecuteOverride()
        {
            // One argument can match several addresses and two arguments the same one; Distinct
            // keeps a single request per address.
            var la = this.Addresses.SelectMany((a) => TryMatchAddress(a)).Distinct();

            if (la.Any() == true)
            {
                await Task.WhenAll(la.Select((lna) => TransactNodeStatus(lna)));
            }
            else
            {
                this.PrintHelpTopic("service");
            }
        }

        IEnumerable<NetworkAddress> TryMatchAddress(String argument)
        {
            // Dashes are removed before matching, so "12-34" matches an address whose string
            // starts with "1234".
            argument = argument.Replace("-", "");

            return NetworkAddressManager.AM.Addresses.Where((a) => IsAddressMatch(a, argument));
        }

        private bool IsAddressMatch(NetworkAddress a, string argument)
        {
            return a.SAddress.StartsWith(argument) ||
                a.NetworkName?.StartsWith(argument) == true;
        }

        async Task TransactNodeStatus(NetworkAddress lna)
        {
            Message m;

            var s = new ServiceStatusMessage();
            s.Recipient = lna;

            // Each address waits for its own reply, so a slow node delays only its own output
            // line.
            m = await Context.RemoteCall(s);

            if (m is ServiceStatusMessage ssm)
            {
                this.Print($@"M5198-28: service status {ssm.StatusCode} from {lna?.ToString()}.");
            }
            else
            {
                this.Print(LogSeverity.warning, $@"W5198-27: unexpected [{m?.ToString()}] from {lna?.ToString()}.");
            }
        }
        #endregion
    }
}
