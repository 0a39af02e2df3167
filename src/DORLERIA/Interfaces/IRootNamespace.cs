using DORLERIA.Changes;

namespace DORLERIA.Interfaces {
  internal interface IRootNamespace {
    // trigger results on the root file system to have a generation change (needed for Repository to correctly detect how to perform a replication to all existing repositories).
    void TriggerInserted(ChangeSet output);
    // Cause the root file system to have its generation changed to initiate any internal checks that may be needed.
    void TriggerCompleted(ChangeSet output);
    /// <summary>
    /// Called before each write so the root can take part in it.
    /// </summary>
    void BeforeWriteChange(IWriteContext write);
  }
}
