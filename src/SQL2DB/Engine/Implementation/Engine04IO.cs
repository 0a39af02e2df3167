/*
 * Writes command bytes to a logical connection and reads back and decodes its result; both must
 * run off the event handler. ReadResult decodes the stream with a nested reader that sends print
 * output, schema text and schema change notices back to the engine. A schema change becomes a
 * SchemaModifiedEvent on the machine. Schema text is stored on the connection as a SchemaOutput
 * message, which then appears in the result's Messages.
 */
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using SQL2DB;
using SQL2DB.Op;
using SQL2DB.Op.Schema;
using SQL2DB.Interop;
using SQL2DB.Records;
using SQL2DB.Factory;
using SQL2DB.Exceptions;
using SQL2DB.Interfaces;
using SQL2DB.PhysicalSchema;


using Common;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Engine.Implementation
{
  using static Engine00Abstract;

  // INTERFACE WITH THE CLIENTS (API) ============================
  //
  internal abstract class Engine04IO : Engine03Execute
  {
    protected Engine04IO()
    {
    }
    #region LOW LEVEL I/O APIS

    protected void WriteCommand(LogicalConnection lc, byte[] commandcode)
    {
      // Throws when called from inside an event handler.
      ValidateEventProcessing(false);

      WriteLowLevel(lc, commandcode);
    }

    protected void ReadResult(LogicalConnection lc, EngineExecuteResult result)
    {
      ValidateEventProcessing(false);

      // Storage results.
      //
      var resultreader = new ResultReader(this, lc);

      // Read the result.
      //
      var resultstream = ReadLowLevel(lc);

      // Decode the result.
      //
      resultreader.Decode(resultstream);

      // Report back result from call.
      //
      result.RecordSets = resultreader.GetResults();
      // Taken after Decode, so the messages include schema output added during decoding.
      result.Messages = lc.Messages.ToArray();
    }
    #endregion

    #region STREAM READER

    /// <summary>
    /// Turns decoder callbacks into calls on the owning engine, tagged with the connection being
    /// read.
    /// </summary>
    class ResultReader : VmCodeReader
    {
      public ResultReader(Engine04IO parent, LogicalConnection context)
      {
        Parent = parent;
        LC = context;
      }

      Engine04IO Parent { get; }

      LogicalConnection LC { get; }

      public IReadOnlyList<RecordSet> GetResults()
      {
        return DetachResults();
      }

      protected override void Print(DataTypeIdentifier typeid, byte[] data)
      {
        Parent.OnPrintOutputReceived(LC, typeid, data);
      }

      protected override void OnSchemaReceived(string sql)
      {
        Parent.OnSchemaReceived(LC, sql);
      }

      protected override void OnSchemaModified()
      {
        Parent.OnSchemaModified(LC);
      }
    }

    void OnSchemaModified(LogicalConnection lc)
    {
      Trace(ShowSchema, $"M4633-09: schema modified [{lc}] ...");

      // Queued rather than set directly, because this runs on the execution task and not in a
      // handler.
      QueueEvent(new SchemaModifiedEvent());
    }

    void OnSchemaReceived(LogicalConnection lc, string sql)
    {
      if (ShowSchema)
      {
        Log
          .CreateDebug()
          .WithEventCode(this, nameof(OnSchemaReceived))
          .WithHeader("M4196-01: database schema received:", sql)
          .WithData(sql)
          .Submit();
      }

      // ProcessSchemaReceived later finds this text as the first SchemaOutput message of the
      // result.
      lc.AddResultMessage(EngineMessageKind.SchemaOutput, sql);
    }

    void OnPrintOutputReceived(LogicalConnection lc, DataTypeIdentifier typeid, byte[] data)
    {
      var datatype = DataTypeFactory.Create(typeid);
      
      // Empty data stands for a NULL value, which is printed as the text "NULL".
      var value = (data.Length != 0) ? datatype.ExtractBareValue(data) : null;
      
      var text = value?.ToString() ?? "NULL";

      // Server output may report back a type and NULL output.
      // Catch all NULLs here and convert to text.

      ReportPrint(text);
    }
    #endregion
  }
}
