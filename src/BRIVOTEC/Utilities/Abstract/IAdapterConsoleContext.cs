/*
 * Everything a console command can reach: the adapter and node, the available test names, an
 * untyped service context, text output, asynchronous remote calls, trace flags and running a named
 * test.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BRIVOTEC.Network;


namespace BRIVOTEC.Utilities.Abstract
{
    public interface IAdapterConsoleContext
    {
        INetworkAdapter Adapter { get; }
        INetworkNode Node { get; }
        IEnumerable<string> TestNames { get; }
        object ServiceContext { get; }

        void WriteOutputText(string text);

        Task<Message> RemoteCall(Message request);
        void SetTraceFlag(string flag, bool disable = false);

        Task RunTest(string name);
    }
}
