/*
 * Handles mount-related events for the in-process engine. A failed initial mount is reported, and
 * a successful one completes connecting. Final unmount moves closing on to the not-mounted state,
 * and schema validation runs as a queued schema read.
 */
using Common;
using SQL2DB.Op.Schema;

namespace SQL2DB.Engine.Implementation;

/// <summary>
/// Complete.
/// </summary>
internal abstract class InProcessEngine12Mount : InProcessEngine11Handles
{
    protected InProcessEngine12Mount()
    {
        AddHandler<InitialMountEvent>(ProcessInitialMount);
        AddHandler<FinalUnmountEvent>(ProcessFinalUnmount);
    }

    protected override bool ValidateSchemaPresent(ValidateSchemaEvent evalidate)
    {
        // The schema read is queued as an execute event; when it completes, a schema-received
        // event carrying both events is queued. The method returns false right away, before the
        // read has run.
        ExecuteEvent eexecute = CreateExecuteEvent(new SchemaRead(), null, true, false, true);
        eexecute.OnComplete += delegate
        {
            QueueEvent(new SchemaReceivedEvent(eexecute, evalidate));
        };
        QueueEvent(eexecute);
        return false;
    }

    private void ProcessInitialMount(InitialMountEvent e)
    {
        if (e.Error != null)
        {
            Warning("W2124-20: SQL2DB catalog " + CatalogName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " initial mount failed:", e.Error);
            QueueEvent(new ErrorEvent(e.Error));
            return;
        }
        // Only an engine in the connecting state moves on to connect-complete; in any other state
        // a successful mount queues nothing.
        if (State is Engine00Abstract.Connecting)
        {
            QueueEvent(new ConnectCompleteEvent());
        }
    }

    private void ProcessFinalUnmount(FinalUnmountEvent e)
    {
        if (State is Engine00Abstract.ClosingUnMount)
        {
            SetState(new Engine00Abstract.ClosingNotMounted());
            return;
        }
        ReportUnhandledEvent(e);
    }
}
