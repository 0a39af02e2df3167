using DORLERIA.Changes;
using DORLERIA.Exceptions;
using Common;

namespace DORLERIA.Namespaces.Implementation;

/// <summary>
/// Raises the Inserted and Completed events for change sets after their hooks run, and counts each
/// with interlocked increments.
/// </summary>
public abstract class Namespace03ChangeSets : Namespace02RepositoryTransfer
{
    private long _insertcount;
    private long _completecount;

    public override long InsertedCount => _insertcount;

    public override long CompletedCount => _completecount;

    public event NamespaceEventHandler Inserted;

    public event NamespaceEventHandler Completed;

    protected override void TriggerInserted(ChangeSet output)
    {
        // The hook may return a different change set, and subscribers receive that returned one.
        output = OnChangeSetInserted(output);
        Inserted?.Invoke(this, new NamespaceEventArgs(NamespaceEventCode.Inserted, output, null));
        // Counted only after the hook and subscribers return, so an exception from either leaves
        // the count unchanged.
        _ = System.Threading.Interlocked.Increment(ref _insertcount);
    }

    protected override void TriggerCompleted(ChangeSet output)
    {
        OnChangeSetCompleted(output);
        Completed?.Invoke(this, new NamespaceEventArgs(NamespaceEventCode.Completed, output, null));
        // The completed count is likewise raised only after OnChangeSetCompleted and the Completed
        // handlers finish without throwing.
        _ = System.Threading.Interlocked.Increment(ref _completecount);
    }
}
