/*
 * Final shared engine layer, which turns public calls into queued events and blocks until each one
 * is processed. Open and Close each queue one event. Execute parses SQL text into a statement,
 * queues an execute event, may run that event's task and rethrows any error found in the result.
 * Catalog actions go through the same queue.
 */
using System;
using Common;
using SQL2DB.Diagnostics;
using SQL2DB.Exceptions;
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using SQL2DB.Op;

namespace SQL2DB.Engine.Implementation;

/// <summary>
/// Complete.
/// </summary>
internal abstract class Engine0Z : Engine07Credentials
{
    public sealed override void Open()
    {
        QueueEvent(new OpenEvent()).WaitAndValidate();
    }

    public sealed override void Close()
    {
        QueueEvent(new CloseEvent()).WaitAndValidate();
    }

    public sealed override IDataEngineResult Execute(object argument, EngineExecuteOptions options = null)
    {
        ValidateEventProcessing(false);

        if (options?.LogicalConnection is LogicalConnection logical)
        {
            Trace(Verbose, "M4410-20: using [" + logical + "] for execute [" + argument + "]");
        }

        if (argument is string sqlargument)
        {
            // A string argument is parsed by its own event first, and the parse result replaces
            // the argument for the execute step.
            argument = QueueEvent(new ParseSQLEvent(sqlargument, null, null)).WaitAndValidate().Result;
        }

        ExecuteEvent eevent;
        QueueEvent(eevent = CreateExecuteEvent(argument, options)).WaitAndValidate();

        // When the processed event's Disposition is 1, ExecuteTask is called with it before its
        // result is read.
        if (eevent.Disposition == 1)
        {
            ExecuteTask(eevent);
        }

        // A missing result is raised as an invalid operation, while an error carried inside the
        // result is rethrown to the caller instead of being returned.
        IDataEngineResult result = eevent.Result ?? throw new InvalidOperationException("E4242-02: execute did not return a result.");
        if (result.Error != null)
        {
            throw result.Error;
        }
        return result;
    }

    protected void ExecuteCatalogAction(Action<ICatalog> action)
    {
        ValidateEventProcessing(false);

        CatalogActionEvent e = QueueEvent(new CatalogActionEvent(action));
        e.WaitAndValidate();
    }
}
