/*
 * Lists the console command instruction types for the adapter console and hands them out through
 * ITypeSet. The list is built once in a static array and returned unchanged by every GetTypes
 * call.
 */
namespace BRIVOTEC.Configuration;

using Common;
using BRIVOTEC.Utilities.Commands;

internal class BRIVOTEC_AdapterConsoleCommandTypeSet : ITypeSet
{
    private static readonly Type[] _types =
    [
        typeof(ConfigurationInstruction),
        typeof(HelpInstruction),
        typeof(LookupServiceInstruction),
        typeof(StatusInstruction),
        typeof(StatisticsInstruction),
        typeof(ConnectInstruction),
        typeof(SocketProxyInstruction),
        typeof(ProcessListInstruction),
        typeof(TraceInstruction),
        typeof(BindInstruction),
        typeof(MifInstruction),
        typeof(ListInstruction),
        typeof(ServiceStatusInstruction),
        typeof(TestInstruction),
    ];

    /// <inheritdoc />
    public IEnumerable<Type> GetTypes()
    {
        // Returns the shared static array itself, not a copy.
        return _types;
    }
}
