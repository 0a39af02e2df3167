/*
 * Implements the "connect" adapter command. Parse reads endpoints and the -v flag from the words
 * after the command name. ExecuteOverride asks the adapter to connect to each endpoint, then waits
 * until all of them are reported active.
 */
using Common;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BRIVOTEC.Utilities.Commands
{
    [AdapterCommand("connect")]
    class ConnectInstruction : Abstract.Instruction
    {
        public ConnectInstruction()
        {
            Endpoints = new System.Collections.Generic.List<string>();
        }

        public System.Collections.Generic.List<string> Endpoints { get; }

        public bool Verbose { get; set; }

        public static ConnectInstruction Parse(string[] arguments)
        {
            var instruction = new ConnectInstruction();
            // The first word is the command name and is skipped. For example, "connect -v a:1 b:2"
            // gives Verbose true and two endpoints, while any other dash option throws.
            if (arguments.Length > 1)
                foreach (var a in arguments.Skip(1))
                    if (a.StartsWith("-"))
                        if (a == "-v")
                            instruction.Verbose = true;
                        else
                            throw new ArgumentException($"E5260-05: command option {a.Quote()} was not supported.");
                    else
                        instruction.Endpoints.Add(a);
            return instruction;
        }

        protected override async Task ExecuteOverride()
        {
            // Repeated endpoints collapse in the set. The callback removes each active endpoint
            // from it and returns true once none is left.
            var pending = Endpoints.ToHashSet();

            foreach (var endpoint in Endpoints)
            {
                Print($"-- connecting to {endpoint} ...");
                Adapter.Bind(endpoint, BindAction.Connect);
            }
            await Adapter.WaitForConnections(6, (ncs) =>
            {
                if (Verbose)
                    Trace(true, Common.LogSeverity.network, $"M5260-04: connection status ({ncs.ActiveConnections}):",
                        Common.ObjectDebugFormatter.ToDebugString(ncs));
                foreach (var ep in ncs.ActiveEndpoints)
                    pending.Remove(ep);
                return pending.Count == 0;
            });
        }
    }
}
