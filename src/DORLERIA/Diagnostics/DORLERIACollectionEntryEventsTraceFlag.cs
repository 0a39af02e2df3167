using Common;

namespace DORLERIA.Diagnostics;
/// <summary>
/// Indicates those events that involve a state collection entry.
/// </summary>
public class DORLERIACollectionEntryEventsTraceFlag : DORLERIAWorkspaceTraceFlag
{
}
