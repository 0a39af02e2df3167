/*
 * Merges a collection's pending change-sets into aggregate change-sets in batches, one aggregate
 * per user name. AggregateWork reads up to MaximumNumberOfChangeSets pending IDs past a cursor and
 * reads their changes. It groups the changes by user and bundles eligible stream contents into a
 * shared StreamContentAggregate. Each aggregate is written through IO.Write, and the originals are
 * then marked as aggregated by the new ID. The loop repeats until a read returns no rows. All
 * database steps use one DbCommandContext and one stored procedure, called with different Action
 * values.
 */
#region using
using DORLERIA.Changes;
using DORLERIA.Database;
using DORLERIA.Database.Results;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.FileSystems.Aggregation;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using Common;
using Common.Data;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Linq;
#endregion

namespace DORLERIA.FileSystems
{
  /// <summary>
  /// Manages block aggregation of change-sets.
  /// </summary>
  public class DORLERIA4925ChangeSetAggregator : StatefulObject
  {
    public DORLERIA4925ChangeSetAggregator(INamespaceWithDatabase io, ILocalStreamRepository lsr)
    {
      IO = io;
      LSR = lsr;
      // Batch size used as LimitOfRecords for each pending read.
      MaximumNumberOfChangeSets = 100;
    }

    public INamespaceWithDatabase IO { get; }

    public ILocalStreamRepository LSR { get; }

    public int MaximumNumberOfChangeSets { get; set; }
    
    protected bool ShowSQL
      => ClassTrace.IsTraceEnabled(typeof(AONDBSQLTraceFlag));

    protected bool Verbose
      => ClassTrace.IsTraceEnabled(typeof(DORLERIAAggregationVerboseTraceFlag));

    /// <summary>
    /// Guards invariants such as non-empty item paths, the aggregate flag and a positive new ID,
    /// throwing ApplicationException with a default message when none is given.
    /// </summary>
    protected void Check(bool condition, string message = null)
    {
      if (!condition)
        throw new ApplicationException(message ?? "E4930-03: aggregator check error.");
    }

    /// <summary>
    /// A non-null error forces the trace even when SQL tracing is off.
    /// </summary>
    protected void TraceSQL(DbCommandContext db, string message, Exception error = null, params object[] data)
    {
      if (ShowSQL || null != error)
      {
        var all = new object[] { db.ToDebugString(), error }.Concat(data).ToArray();
        Trace(true, message, all);
      }
    }

    /// <summary>
    /// Aggregates the pending change-sets of the DORLERIA collection.
    /// </summary>
    public IEnumerable<ChangeSet> AggregateCollection(string colluri)
    {
      IEnumerable<ChangeSet> e;

      // The connection lives only for this call; AggregateWork returns a filled List, so the
      // caller can enumerate it after disposal.
      using (var db = new DbCommandContext(IO.GetConnection(), true))
      {
        e = AggregateWork(db, colluri);
      }

      return e;
    }

    private IEnumerable<ChangeSet> AggregateWork(DbCommandContext db, string colluri)
    {
      // Cursor over change-set IDs, advanced by ReadPendingChangeSets; if a batch returns IDs 5, 9
      // and 12, the next read passes 12.
      int csid = 0;
      var done = new List<ChangeSet>();

      // Each pass handles one batch; the only exit is a read that returns no rows.
      for (; ; )
      {
        var csinfos = ReadPendingChangeSets(db, colluri, ref csid);

        if (!csinfos.Any())
        {
          if (0 < done.Count)
            Trace(Verbose, "M4930-06: DORLERIA aggregation completed with " + done.Count + " change-set(s).");

          break;
        }

        Trace(Verbose, "M4925-13: DORLERIA aggregation found " + csinfos.Count + " change-sets to be aggregated ...", csinfos.ToDebugString());

        // put together a set of aggregated change-sets
        var result = ReadChanges(db, csinfos, colluri);

        // each one will result in one change-set
        foreach (var csagg in result.Map.Values)
        {
          Trace(Verbose, "M4926-03: DORLERIA aggregating change-set ...");

          var aggcs = csagg.ChangeSet;
          Check(aggcs.IsAggregate);
          Trace(Verbose, "M4926-03: DORLERIA aggregated changeset, writing ...", aggcs.ToDebugString(), aggcs.ToXml());

          // write the aggregated change-set
          var newaggcs = IO.Write(aggcs);
          // UserContext of the written change-set holds its new database ID, which must be
          // positive before the originals are discarded.
          var newaggcsid = (int)newaggcs.UserContext;
          Check(0 < newaggcsid);

          // discard individual change-sets that were aggregated
          DiscardChangeSets(db, colluri, csagg, newaggcsid);

          Trace(Verbose, "M4926-03: DORLERIA aggregating completed:", newaggcs.ToDebugString());
          done.Add(newaggcs);
        }
      }

      return done;
    }

    private List<ChangeSetInfo> ReadPendingChangeSets(DbCommandContext db, string colluri, ref int csid)
    {
      var list = new List<ChangeSetInfo>();

      db.PrepareProcedure("DORLERIA_P_ChangeSetAggregate");
      db.AddParameter("Action", "read-pending");
      db.AddParameter("CollectionURI", colluri);
      db.AddParameter("ChangeSetID", csid);
      db.AddParameter("LimitOfRecords", MaximumNumberOfChangeSets);
      TraceSQL(db, "M4930-04: DORLERIA procedure [" + db.Command.CommandText + "] ...");

      using (var reader = db.Command.ExecuteReader())
      {
        while (reader.Read())
        {
          var info = new ChangeSetInfo();
          info.ID = reader.ReadInt32(0);
          info.UserName = reader.ReadString(1);
          list.Add(info);
        }
      }

      // On an empty result LastOrDefault is null, so the cursor keeps its previous value.
      csid = list.LastOrDefault()?.ID ?? csid;
      return list;
    }

    /// <summary>
    /// Calls the procedure once per change-set and gathers the changes into per-user aggregations;
    /// stream content is added to the shared aggregate where possible.
    /// </summary>
    private AggregateResult ReadChanges(DbCommandContext db, List<ChangeSetInfo> csinfos, string colluri)
    {
      var ar = new AggregateResult();

      // will have to read individual changes associated with each change set:
      foreach (var csinfo in csinfos)
      {
        // do sql
        db.PrepareProcedure("DORLERIA_P_ChangeSetAggregate");
        db.AddParameter("Action", "read-changes");
        db.AddParameter("CollectionURI", colluri);
        db.AddParameter("ChangeSetID", csinfo.ID);
        TraceSQL(db, "M4930-04: DORLERIA procedure [" + db.Command.CommandText + "] ...");

        // handle result:
        using (var dr = db.Command.ExecuteReader())
        {
          while (dr.Read())
          {
            // read the change:
            var crec = DORLERIADatabaseReader.ReadChangeRecord(dr);
            Check(0 < crec.ItemPath.Count);
            var scon = DORLERIADatabaseReader.ParseStreamLocator(crec);
            // Only content that is not already aggregated and whose source parses to an eligible
            // locator is bundled; Streams is created on first need and shared by all users in the
            // batch.
            if (null != scon && !scon.IsAggregated)
            {
              // see if we can aggregate the content into the single change set:
              var locator = LocatorFormatter.FromSourceString(scon.Source);
              if (null != locator && IsEligibleLocator(locator))
              {
                ar.Streams = ar.Streams ?? new StreamContentAggregate(LSR);
                scon = ar.Streams.AddContent(scon);
              }
            }

            // so we don't have to reparse the item path can obtain keyword form the path:
            var fullpath = crec.ItemPath;
            // The keyword is the last path segment; the Check above ensures Count is at least 1,
            // so index posn - 1 is valid.
            var posn = fullpath.Count;
            var keyword = fullpath[posn - 1];

            var change = DORLERIADatabaseReader.ParseChange(crec, keyword, scon);
            // Each aggregation also records the original change-set ID, which DiscardChangeSets
            // later uses.
            ar.GetAggregation(csinfo.UserName)
              .WithOriginalChangeSet(csinfo.ID)
              .WithChange(crec.ItemPath, change);
          }
        }
      }

      return ar;
    }
    
    /// <summary>
    /// Marks every original change-set of the aggregation with AggregatedBy set to the newly
    /// written ID.
    /// </summary>
    private void DiscardChangeSets(DbCommandContext db, string colluri, ChangeSetAggregation csagg, int newcsid)
    {
      foreach (var oldcsid in csagg.ChangeSetIDs)
      {
        db.PrepareProcedure("DORLERIA_P_ChangeSetAggregate");
        db.AddParameter("Action", "discard-change-set");
        db.AddParameter("CollectionURI", colluri);
        db.AddParameter("ChangeSetID", oldcsid);
        db.AddParameter("AggregatedBy", newcsid);
        TraceSQL(db, "M4930-04: DORLERIA procedure [" + db.Command.CommandText + "] ...");

        db.Command.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Eligible means exactly one segment, and that segment is in Content format.
    /// </summary>
    private bool IsEligibleLocator(IStreamLocator locator)
      => 1 == locator.Segments.SegmentCount
       && Streams.Data.SegmentFormat.Content == locator.Segments.Segments.First().Format;

    #region classes

    private class ChangeSetInfo
    {
      public int ID;
      public string UserName;
    }

    /// <summary>
    /// Holds the per-user aggregations of one batch, together with the stream aggregate shared by
    /// them.
    /// </summary>
    private class AggregateResult
    {
      public Dictionary<string, ChangeSetAggregation> Map
        => _map;
      public StreamContentAggregate Streams;

      public AggregateResult()
      {
        _map = new Dictionary<string, ChangeSetAggregation>();
      }

      public ChangeSetAggregation GetAggregation(string username)
      {
        ChangeSetAggregation ch;
        // A user's aggregation is created the first time that user name appears and reused for
        // later change-sets.
        if (!_map.TryGetValue(username, out ch))
        {
          ch = new ChangeSetAggregation(username);
          _map.Add(username, ch);
        }
        return ch;
      }

      private readonly Dictionary<string, ChangeSetAggregation> _map;
    }

    #endregion
  }
}
