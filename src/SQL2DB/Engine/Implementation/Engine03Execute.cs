/*
 * Admits, queues and runs execute requests. ProcessExecute checks the state. Internal requests go
 * into a queue, and FlushExecuteQueue starts them on pool tasks, up to NumberOfParallelExecutions
 * at a time. Other requests get a logical connection, are marked active and are completed at once.
 * ExecuteTask converts the command, runs it off the handler thread and queues an
 * ExecuteCompleteEvent, whose handler releases the connection, retires the request, and either
 * moves SchemaPending to SchemaWait or starts the next queued request. Entering Failed completes
 * every active and queued request with the failure.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.Concurrent;

using SQL2DB;
using SQL2DB.Op;
using SQL2DB.Op.Schema;
using SQL2DB.Interop;
using SQL2DB.Interfaces;
using SQL2DB.Exceptions;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;


using Common;

namespace SQL2DB.Engine.Implementation
{
  using static Engine00Abstract;

  // INTERFACE WITH THE CLIENTS (API) ============================
  //
  internal abstract class Engine03Execute : Engine02OpenClose
  {
    /// <summary>
    /// With this value of 1, internal executions run strictly one after another.
    /// </summary>
    public const int NumberOfParallelExecutions = 1;

    readonly Queue<ExecuteEvent> _queue = new Queue<ExecuteEvent>();

    /// <summary>
    /// Requests counted as running; when this set becomes empty, SchemaPending can move on to
    /// SchemaWait.
    /// </summary>
    readonly HashSet<ExecuteEvent> _active = new HashSet<ExecuteEvent>();

    // Create instance of state machine + library.
    //
    protected Engine03Execute()
    {
      AddHandler<ExecuteEvent>(ProcessExecute);

      AddHandler<ExecuteCompleteEvent>(ProcessExecuteComplete);

      AddHandler<SchemaModifiedEvent>(ProcessSchemaModified);
    }

    // Lifecycle event
    //
    protected override void OnStateChanged(StateBase sold, StateBase snew)
    {
      base.OnStateChanged(sold, snew);
    }

    // Lifecycle event
    //
    protected override void OnEnterFailed(Failed failed)
    {
      // Cancel all active and queued execute requests.
      //
      foreach (var execute in _active)
      {
        execute.Complete(failed.Error);
      }
      while (0 < _queue.Count)
      {
        _queue.Dequeue().Complete(failed.Error);
      }

      // Cleared after the loop because removing items during a foreach over a HashSet would throw.
      _active.Clear();

      base.OnEnterFailed(failed);
    }

    void ProcessExecute(ExecuteEvent e)
    {
      bool pending = false;
      Exception errorex = null;
      try
      {
        // Outside an ICanExecute state the throw is caught below, and the request completes with
        // that error.
        if (State is ICanExecute)
        {
          if (CanExecuteNow(e))
          {
            // Internal requests stay pending; they are completed later by ProcessExecuteComplete,
            // because their Disposition is not 1.
            if (e.IsInternal)
            {
              _queue.Enqueue(e);

              FlushExecuteQueue();

              pending = true;
            }
            else
            {
              AssociateLogicalChannel(e);

              _active.Add(e);

              // Disposition 1 marks a request already completed here (pending stays false), so
              // ProcessExecuteComplete must not complete it again.
              e.Disposition = 1;
            }
          }
          else
          {
            // The request waits until a completed transition queues it back in.
            pending = _executewaiters.Enqueue(e);
          }
        }
        else throw new EngineException(DB_STATUS.E_ENGINE_STATE, $"E2124-16: cannot execute in state [{State}].");
      }
      catch (Exception ex)
      {
        errorex = ex;
      }
      finally
      {
        if (pending == false)
        {
          e.Complete(errorex);
        }
      }
    }

    void AssociateLogicalChannel(ExecuteEvent e)
    {
      // Internal schema request or explicit execute.

      if (e.LC == null)
      {
        // The engine owns only connections it allocated, and ProcessExecuteComplete releases only
        // those; a caller's connection is left alone.
        e.LC = AllocateConnection();
        e.AllocatedLC = true;
      }
      else
      {
        // Explicit execute
      }
    }

    void ProcessExecuteComplete(ExecuteCompleteEvent e)
    {
      var execute = e.E;

      if (execute.AllocatedLC)
      {
        execute.LC.Release();

        execute.AllocatedLC = false;
      }

      if (_active.Remove(execute))
      {
        // When the last running request finishes in SchemaPending, the engine moves to SchemaWait;
        // otherwise the freed slot is used for the next queued request.
        if (_active.Count == 0 && State is SchemaPending)
        {
          SetState(new SchemaWait());
        }
        else
        {
          FlushExecuteQueue();
        }
      }
      else
      {
        Warning(true, "W4633-06: execute event was not active.");
      }

      if (1 != execute.Disposition)
      {
        // Result is always set by ExecuteTask, even on failure, so its Error carries the outcome
        // to the caller.
        execute.Complete(execute.Result.Error);
      }
    }

    void ProcessSchemaModified(SchemaModifiedEvent e)
    {
      // With executions still running, the schema reload waits in SchemaPending until they finish;
      // otherwise it starts at once in SchemaWait.
      if (State is Opened)
      {
        if (0 < _active.Count)
        {
          SetState(new SchemaPending());
        }
        else
        {
          SetState(new SchemaWait());
        }
      }
      else ReportUnhandledEvent(e);
    }

    /// <summary>
    /// The loop converts one step per pass until it has bytes. A single Instruction becomes an
    /// Instruction[] on the first pass, is encoded on the second, and is taken on the third. A
    /// codelet yields its CommandCode and loops again. Null or any other type throws.
    /// </summary>
    protected override byte[] ConvertToCommandCode(object command)
    {
      byte[] commandcode = null;
      while (commandcode == null)
      {
        if (command is byte[])
        {
          commandcode = (byte[]) command;
        }
        else if (command is IEnumerable<Instruction>)
        {
          command = new VmCodeWriter().Encode((IEnumerable<Instruction>)command);
        }
        else if (command is Instruction)
        {
          command = new Instruction[]
          {
            (Instruction) command
          };
        }
        else if (command is IDataEngineCodelet)
        {
          command = ((IDataEngineCodelet)command).CommandCode;
        }
        else
        {
          throw new ArgumentException($"E2124-19: cannot use [{command}] as an argument.");
        }
      }
      return commandcode;
    }

    protected IDataEngineCodelet ParseSQL(Parser.SQLCompilerParameters p)
    {
      return Parser.GenerateDynamicCode(p);
    }

    protected ExecuteEvent CreateExecuteEvent(object command, LogicalConnection lc, bool isinternal, bool releaselc = false, bool schemaread = false)
    {
      return new ExecuteEvent(command, lc, isinternal, releaselc, schemaread);
    }

    protected ExecuteEvent CreateExecuteEvent(object command, EngineExecuteOptions options = null)
    {
      return new ExecuteEvent(command, options);
    }

    // Launch queued work, limiting work to NumberOfParallelExecutions.
    //
    void FlushExecuteQueue()
    {
      // With a limit of 1 and one request active, nothing starts; the next start comes from
      // ProcessExecuteComplete after removal.
      while (_queue.Any() && (_active.Count < NumberOfParallelExecutions))
      {
        ScheduleExecution(_queue.Dequeue());
      }
    }

    #region EXECUTION API

    // Private

    void ScheduleExecution(ExecuteEvent e)
    {
      // Adding the request before it starts keeps the count in the flush loop correct.
      _active.Add(e);

      AssociateLogicalChannel(e);

      // The work runs on a pool task, away from the event handler, as ExecuteTask requires.
      Task.Factory.StartNew(() => ExecuteTask(e));
    }

    // Main transition method for executing stored procedure command.
    //
    protected void ExecuteTask(ExecuteEvent e)
    {
      Exception errorex = null;
      try
      {
        ValidateEventProcessing(false);

        var commandcode = ConvertToCommandCode(e.Command);

        // Ensure LC is referencing current database.
        //
        if (e.LC.CatalogPending)
        {
          // A connection with a pending catalog switch is moved to that catalog before any command
          // runs on it.
          UseCatalog(e.LC);
        }

        e.Result = ExecuteWork(e.LC, commandcode);
      }
      catch (Exception ex)
      {
        // Any partial Result is kept; the error is recorded where ProcessExecuteComplete reads it.
        e.Result = e.Result ?? new EngineExecuteResult();

        e.Result.Error = ex;

        errorex = ex;
      }
      finally
      {
        if (ShowExecute)
        {
          Log
            .Create(errorex != null ? LogSeverity.error : LogSeverity.information)
            .WithHeader("[{0,-30}] {1}", this, $"M4222-23: command [{e.Command}] {(errorex != null ? $"failed: {errorex.Message}" : "succeeded.")}")
            .WithData((e.Command as IDataEngineCodelet)?.Listing)
            .WithData(e.Command is Instruction[] ? ((Instruction[]) e.Command).ToSeparatorList("\n") : null)
            .Submit();
        }
      }

      // Reached on both success and failure, so every scheduled request returns to the machine.
      QueueEvent(new ExecuteCompleteEvent(e));
    }
    #endregion

    #region PRIVATE

    /// <summary>
    /// Decides by state and request kind. Opened accepts everything. Opening or Closing accepts
    /// only internal requests. SchemaWait accepts only schema reads, so the reload's own read can
    /// run while other requests wait.
    /// </summary>
    bool CanExecuteNow(ExecuteEvent e)
    {
      if (State is Opened)
      {
        return true;
      }

      if ((State is Opening || State is Closing) && e.IsInternal)
      {
        return true;
      }

      if (State is SchemaWait && e.IsSchemaRead)
      {
        return true;
      }

      return false;
    }
    #endregion
  }
}
