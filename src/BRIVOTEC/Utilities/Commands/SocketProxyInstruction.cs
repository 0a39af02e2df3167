/*
 * Sets up either a socket proxy forwarder or a socket proxy stub on the current adapter for a
 * named service. Parse walks the arguments with a small state machine. The command word decides
 * between proxy and stub, plain tokens then fill the service name and after it the local endpoint,
 * and -d or --destination takes the next token as the remote destination. Execution starts the
 * matching component. The proxy path requires a service name and a local endpoint, while the stub
 * path passes the service name as parsed.
 */
#region using

using System;
using System.Threading.Tasks;

using Common;

using BRIVOTEC.Components.SocketProxy;
using BRIVOTEC.Converters;

#endregion

namespace BRIVOTEC.Utilities.Commands
{
    [AdapterCommand("proxy", "stub")]
    class SocketProxyInstruction : Abstract.Instruction
    {
        #region
        public Boolean IsStub { get; set; }
        public String LocalEndpoint { get; set; }
        public String RemoteDestination { get; set; }
        public String ServiceName { get; set; }
        #endregion

        #region Instance
        public static SocketProxyInstruction Parse(String[] arguments)
        {
            // s is the parser state: 0 expects the command word, 1 expects options or positional
            // tokens, 2 expects the destination value.
            int s = 0;
            var instruction = new SocketProxyInstruction();

            foreach (var argument in arguments)
            {
                if (0 == s)
                {
                    // Any command word other than "stub", including "proxy", leaves IsStub false.
                    if (argument == "proxy")
                    {
                    }
                    else if (argument == "stub")
                    {
                        instruction.IsStub = true;
                    }

                    s = 1;
                }
                else if (1 == s)
                {
                    if (argument.StartsWith("-"))
                    {
                        if (argument == "-d" || argument == "--destination")
                        {
                            s = 2;
                        }
                        else
                        {
                            throw new ArgumentException($@"E5175-35: option {argument.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.");
                        }
                    }
                    else if (instruction.ServiceName == null)
                    {
                        instruction.ServiceName = argument;
                    }
                    else if (instruction.LocalEndpoint == null)
                    {
                        instruction.LocalEndpoint = argument;
                    }
                    else
                    {
                        // A third positional token is rejected with an ArgumentException.
                        throw new ArgumentException($@"E5175-36: unexpected token {argument.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
                    }
                }
                else if (2 == s)
                {
                    instruction.RemoteDestination = argument;
                    s = 0;
                }
            }

            return instruction;
        }
        #endregion
        #region Network

        protected override Task ExecuteOverride()
        {
            if (IsStub == false)
            {
                this.InstallProxy();
            }
            else
            {
                this.InstallStub();
            }

            return Task.CompletedTask;
        }

        void InstallStub()
        {
            var stub = new SocketProxyStub(this.Adapter, this.ServiceName);

            stub.Start();
        }

        void InstallProxy()
        {
            // These checks run at execution rather than in Parse, so a bare "proxy" parses
            // successfully and fails only when run.
            if (this.ServiceName == null)
            {
                throw new ArgumentException($@"E5175-39: service-name specification required.");
            }

            if (this.LocalEndpoint == null)
            {
                throw new ArgumentException($@"E5175-39: local endpoint specification required.");
            }

            var endpoint = NetworkAddressConverter.ParseIPEndPoint(this.LocalEndpoint, null, true);

            // RemoteDestination is null here when -d was not given.
            var proxy = new SocketProxyForwarder(this.Adapter, this.ServiceName, endpoint, RemoteDestination);

            proxy.Start();
        }
        #endregion

    }
}
