/*
 * Sends one network status message carrying a service lookup request for each service name on the
 * command line, waits for the remote reply, and prints what each resolver element in it reports.
 * Endpoints that come back with adapter bindings are printed once per binding and then bound on
 * the local adapter. Endpoints without bindings are printed as a plain name-to-address line.
 * Elements with no endpoints are reported as unresolved, with their status code and error message.
 * A reply of any other message type is only logged as a warning.
 */
#region using

using BRIVOTEC.Network;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical.Elements;

using Common;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

#endregion

namespace BRIVOTEC.Utilities.Commands
{
    [AdapterCommand("lookup")]
    class LookupServiceInstruction : Abstract.Instruction
    {
        #region Properties
        public List<String> ServiceNames { get; }
        public Int32 MaximumDepth { get; set; }
        #endregion

        #region Instance
        public LookupServiceInstruction()
        {
            this.ServiceNames = new List<String>();
            // Lookup depth passed to every request; Parse leaves it at 1.
            this.MaximumDepth = 1;
        }

        public static LookupServiceInstruction Parse(String[] arguments)
        {
            var instruction = new LookupServiceInstruction();

            if (arguments.Length > 1)
            {
                // Every argument after the command word is a service name; with none, the message
                // is sent without lookup contents.
                instruction.ServiceNames.AddRange(arguments.Skip(1));
            }

            return instruction;
        }
        #endregion

        #region Methods
        protected override async System.Threading.Tasks.Task ExecuteOverride()
        {
            Message m = new NetworkStatusMessage()
                .WithContents(this.ServiceNames
                    .Select((string s) => NetworkMessageFactory.CreateServiceLookup(s, this.MaximumDepth)));

            // All names travel in one request, so a single round trip answers every lookup.
            var rr = await this.Context.RemoteCall(m);
            var a = this.Adapter;

            if (rr is NetworkStatusMessage nsm)
            {
                foreach (var item in nsm.Contents.OfType<ServiceResolverElement>())
                {
                    if (item.Endpoints?.Any() == true)
                    {
                        foreach (var endpoint in item.Endpoints)
                        {
                            if (endpoint.Bindings is var bel && bel?.Any() == true)
                            {
                                foreach (var ad in bel)
                                {
                                    this.Print(String.Format(
                                        "D4851-11: {0,-30} {1} {2} {3} {4}",
                                        item.ServiceName,
                                        endpoint.ServiceAddress,
                                        ad.AdapterAddress,
                                        endpoint.Origin,
                                        ad.PhysicalEndpoints.ToSeparatorList()));
                                }

                                // The bind runs once per endpoint, after all of that endpoint's
                                // bindings have been printed.
                                a.Bind(endpoint, BindAction.Bind);
                            }
                            else
                            {
                                this.Print($@"D4851-19: {item.ServiceName} -> {endpoint.ServiceAddress?.ToString()}");
                            }
                        }
                    }
                    else
                    {
                        this.Print(LogSeverity.warning,
                            $@"D4851-19: {item.ServiceName} ~> (unresolved: {item.StatusCode.ToString()}):
{item.ErrorMessage}");
                    }
                }
            }
            else
            {
                this.Print(LogSeverity.warning, $@"W5198-26: message [{rr?.ToString()}] unexpected.");
            }
        }
        #endregion
    }
}
