/*
 * Loads the database schema and serves requests that need it. When the machine is in SchemaWait,
 * an internal schema-read execute is issued, and its completion queues a SchemaReceivedEvent. The
 * handler takes the returned schema text, parses it into the parser's catalog and queues a
 * SchemaLoadedEvent, which moves the engine to Opened. Catalog actions and parse requests run only
 * in Opened. In SchemaWait or SchemaPending they are parked in the schema waiters, and in other
 * states they fail. Parsing runs on pool tasks and completes its own event.
 */
using System;
using System.Linq;
using System.Data;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

using SQL2DB;
using SQL2DB.Op;
using SQL2DB.Op.Schema;
using SQL2DB.Parser;
using SQL2DB.Records;
using SQL2DB.Language;
using SQL2DB.Exceptions;
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;

using Common;

namespace SQL2DB.Engine.Implementation
{
  using static Engine00Abstract;

  // INTERFACE WITH THE CLIENTS (API) ============================
  //
  internal abstract class Engine05Schema : Engine04IO
  {
    /// <summary>
    /// Completed with the failure error when the engine enters Failed.
    /// </summary>
    Queue<ParseSQLEvent> _parsewaiters;

    protected Engine05Schema()
    {
      _parsewaiters = new Queue<ParseSQLEvent>();

      AddHandler<ValidateSchemaEvent>(ProcessValidateSchema);
      AddHandler<SchemaReceivedEvent>(ProcessSchemaReceived);
      AddHandler<SchemaLoadedEvent>(ProcessSchemaLoaded);
      AddHandler<ParseSQLEvent>(ProcessParseSQL);
    }

    // Lifecycle event
    //
    protected override void OnStateChanged(StateBase sold, StateBase snew)
    {
      base.OnStateChanged(sold, snew);

      if ((snew is Opened == false) && (State is SchemaWait))
      {
        // A schema read is issued whenever the machine reports SchemaWait after a change of state.
        SchemaReadRequest();
      }
    }

    // Lifecycle event
    //
    protected override void OnEnterFailed(Failed failed)
    {
      // Fail any pending parsers.
      while (0 < _parsewaiters.Count)
      {
        _parsewaiters.Dequeue().Complete(failed.Error);
      }

      base.OnEnterFailed(failed);
    }

    void ProcessValidateSchema(ValidateSchemaEvent e)
    {
      try
      {
        if (ValidateSchemaPresent(e) == true)
        {
          Check(false, "E4632-22: never reached?");

          if (State is SchemaInitialization)
          {
            SetState(new Opened());
          }
        }
        else
        {
          // When no schema is present, the event is only marked as requested.
          e.SetRequested();
        }
      }
      catch (Exception ex)
      {
        ReportError(ex);
      }
    }

    void ProcessSchemaReceived(SchemaReceivedEvent e)
    {
      string xml = null;
      // Schema results that arrive after a failure are dropped, because Failed has already
      // completed the waiters.
      if (State is Failed)
      {
        // Ignore, aleady failed. May have returned early from a error.
        return;
      }

      try
      {
        // Schema returned from DataEngine
        //
        var result = e.Completed.Result;
        if (result.Error != null)
        {
          // The execution error is rethrown so the catch below moves the engine to Failed.
          throw result.Error;
        }

        if (result.Messages != null)
        {
          // Schema was received and converted to print output.
          
          xml 
            = result.Messages
              .Where(m => (m.Kind == EngineMessageKind.SchemaOutput))
              .Select(m => m.Text)
              .FirstOrDefault();
        }

        if (xml == null)
        {
          // Missing schema text only warns; LoadSchema is still called with null.
          Warning("W2125-23: SQL2DB [SchemaReceivedEvent] had no associated SQL.");
        }

        if (State is SchemaInitialization)
        {
          if (result.Error == null)
          {
            LoadSchema(xml);
          }
          else
          {
            throw new SchemaException(DB_STATUS.E_SCHEMA_NOT_FOUND, "E4243-13: schema receiving error.", result.Error);
          }
        }
        else if (State is SchemaWait)
        {
          LoadSchema(xml);
        }
        else
        {
          ReportUnhandledEvent(e);
        }

        // Requeue the request that initiated the schema validation.
        //
        var request = e.Validate?.Initiator;
        // When the event carries a validation with an initiator, that request is queued again to
        // run against the new schema.
        if (request != null)
        {
          QueueEvent(request);
        }
      }
      catch (Exception ex)
      {
        // Any error here moves the engine to Failed, which completes pending executes and parsers
        // with it.
        SetState(new Failed(State, ex));
      }
    }

    void ProcessSchemaLoaded(SchemaLoadedEvent e)
    {
      // Both accepted states lead to Opened; other states report the event as unhandled.
      if (State is SchemaInitialization)
      {
        // Cheat, go straight to opened. There can be nothing waiting.

        SetState(new Opened());
      }
      else if (State is SchemaWait)
      {
        SetState(new Opened());
      }
      else ReportUnhandledEvent(e);
    }    

    #region SCHEMA

    protected override void ProcessCatalogAction(CatalogActionEvent e)
    {
      // This method handles any schema actions e.g. DDL statements.

      bool pending = false;

      Exception errorex = null;

      try
      {
        if (State is Opened)
        {
          // The action runs at once on the parser's catalog, inside the handler.
          ExecuteCatalogAction(e);
        }
        else if (State is SchemaWait || State is SchemaPending)
        {
          // Parked until the next completed transition queues it back in.
          pending = _schemawaiters.Enqueue(e);
        }
        else throw new InvalidOperationException("E2125-07: bad engine state.");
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

    void ProcessParseSQL(ParseSQLEvent e)
    {
      // This method handles user parsing requests.

      bool pending = false;

      Exception errorex = null;

      try
      {
        if (State is Opened)
        {
          // Parsing runs on a pool task, and ParseSQLWork completes the event itself.
          Task.Factory.StartNew(() => ParseSQLWork(e));

          pending = true;
        }
        else if (State is SchemaWait || State is SchemaPending)
        {
          pending = _schemawaiters.Enqueue(e);
        }
        else throw new InvalidOperationException($"E4632-23: SQL2DB schema not available in state [{State}].");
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

    void ParseSQLWork(ParseSQLEvent e)
    {
      Exception errorex = null;
      try
      {
        var parameters = new SQLCompilerParameters()
        {
          SQLText = e.SQLText,
          Options = e.Options,
          Parameters = e.Parameters,

          SourceFileURI = e.Options?.SourceFileURI
        };


        e.Result = Parser.GenerateDynamicCode(parameters);
      }
      catch (Exception ex)
      {
        errorex = ex;
      }

      // Completion sits outside the try, so the event completes once, with or without an error.
      e.Complete(errorex);
    }

    protected override void LoadSchema(string sql)
    {
      // Must run inside a handler; the SchemaLoadedEvent it queues is processed afterwards.
      ValidateEventProcessing(true);
      try
      {
        Parser.ParseSchema(sql);

        Trace(
          ShowSchema,
          $"M4222-19: catalog loaded {Parser.Catalog.Schemas.Count()} schema(s) with {Parser.Catalog.Tables.Count()} table(s).");

        // Notify of schema change.
        //
        QueueEvent(new SchemaLoadedEvent());
      }
      catch (Exception ex)
      {
        // A parse failure of the schema reaches Failed through ProcessError.
        QueueEvent(new ErrorEvent(ex));
      }
    }

    void ExecuteCatalogAction(CatalogActionEvent e)
    {
      e.Action(Parser.Catalog);
    }

    void SchemaReadRequest()
    {
      // Request the current database schema and route the result
      // into an event using the active state machine.
      //
      var schemaread = CreateExecuteEvent(new SchemaRead(), null, isinternal: true, schemaread: true);

      // Fires when ProcessExecuteComplete completes the read; either outcome is handed back to the
      // machine as an event.
      schemaread.OnComplete += (sender, u) =>
      {
        var ex = schemaread.Error;
        if (ex != null)
        {
          QueueEvent(new ErrorEvent(ex));
        }
        else
        {
          QueueEvent(new SchemaReceivedEvent(schemaread, null));
        }
      };

      Trace(ShowSchema, "M4632-24: schema read request ...");

      QueueEvent(schemaread);
    }

    #endregion
  }
}
