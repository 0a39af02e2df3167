/*
 * Turns one change set into a sequence of stored-procedure calls on a single DbCommandContext. It
 * registers the collection, then the change set, then, for every change, its content stream (if
 * any) and the change itself. Each call goes through ExecuteRegistration, which reads the
 * procedure's first row into a RegistrationResult. A WriteContext created for each write holds the
 * registrations, the lazily computed change-set key and a timestamp shared by all calls of that
 * write. Callers set UserName, DefaultRepository and OriginalRepository first, and Write stores
 * the collection and change-set IDs back onto the change set.
 */
using DORLERIA.Changes;
using DORLERIA.Content.Streams;
using DORLERIA.Database.Abstract;
using DORLERIA.Database.Results;
using DORLERIA.Extensions;
using DORLERIA.Serialization;
using Common;
using Common.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace DORLERIA.Database
{
  public class DORLERIADatabaseWriter
    : DORLERIA.Database.Abstract.AONDBObject
  {
    #region Construction

    public DORLERIADatabaseWriter()
    {
    }

    #endregion

    #region Properties

    public IRepository DefaultRepository { get; set; }
    public IRepository OriginalRepository { get; set; }
    public string UserName { get; set; }

    #endregion

    #region Private types

    /// <summary>
    /// Holds the state of one Write call. CollectionID and ChangeSetID read the registrations, so
    /// they are usable only after Write has assigned them, collection first.
    /// </summary>
    protected class WriteContext
      : IDisposable
    {
      #region Construction

      public WriteContext(DORLERIADatabaseWriter parent, string colluri, ChangeSet cset)
      {
        Parent = parent;
        CollectionURI = colluri ?? throw new ArgumentNullException(nameof(colluri));

        ChangeSetOriginal = cset;
        // Computed on first access, from the collection URI, the effective user name and the
        // original change set.
        _changesetkey = new Lazy<byte[]>(() => DORLERIADatabaseComputations.ComputeChangeSetKey(CollectionURI, UserName, ChangeSetOriginal));
        // Created once on first use, so the change set and every change registered in one Write
        // share the same Timestamp.
        _timestamp = new Lazy<DateTime>(() => UniqueTimeSource.GetUniqueTime());
      }
      #endregion

      #region Properties

      public ChangeSet ChangeSetOriginal { get; }
      public RegistrationResult ChangeSetRegistration;
      private readonly Lazy<byte[]> _changesetkey;

      public byte[] ChangeSetKey
      {
        get
        {
          return _changesetkey.Value;
        }
      }

      public int ChangeSetID
      {
        get
        {
          return ChangeSetRegistration.ID;
        }
      }

      public int CollectionID
      {
        get
        {
          return CollectionRegistration.ID;
        }
      }
      public RegistrationResult CollectionRegistration;

      public string CollectionURI { get; }

      public IRepository OriginalRepository
      {
        get
        {
          return Parent.OriginalRepository;
        }
      }

      public string OriginalRepositoryURI
      {
        get
        {
          return OriginalRepository?.Location;
        }
      }

      protected DORLERIADatabaseWriter Parent
      {
        get;
        private set;
      }

      public DateTime Timestamp
      {
        get
        {
          return _timestamp.Value;
        }
      }
      private readonly Lazy<DateTime> _timestamp;

      public string UserName
      {
        get
        {
          // An Author that is a string wins; any other Author, or none, falls back to the writer's
          // UserName.
          return ChangeSetOriginal.Author as string ?? Parent.UserName;
        }
      }
      #endregion

      #region IDisposable
      public void Dispose()
      {
      }
      #endregion
    }
    #endregion

    #region Publics

    public ChangeSet Write(DbCommandContext db, string colluri, ChangeSet changeset)
    {
      CheckArgument(ValidateCollectionURI(colluri), "E4185-07: collection URI missing or malformed.");
      using (var wc = new WriteContext(this, colluri, changeset))
      {
        // Checked after the WriteContext is built, because the user name may come from the change
        // set's Author.
        CheckArgument(wc.UserName != null, "E4185-06: username argument required.");

        wc.CollectionRegistration = RegisterCollection(db, wc);
        wc.ChangeSetRegistration = RegisterChangeSet(db, wc, changeset);

        // Visits each change with WriteChange, which registers it and returns true.
        changeset.Filter((e) =>
        {
          return WriteChange(db, wc, e);
        }, true);

        changeset.CollectionID = wc.CollectionID;
        // UserContext carries the change-set ID; DB4183Namespace.WriteChangeSet casts it back to
        // int when registering the serialized set.
        changeset.UserContext = wc.ChangeSetID;
      }
      Trace(ShowWrite, "M4185-12: DORLERIA collection " + colluri.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " write:", changeset.ToDebugString(), Log.GetStackTrace());
      return changeset;
    }


    public RegistrationResult SetupCollection(DbCommandContext db, string collectionuri, string displayname = null)
    {
      // Registers a collection, with an optional display name, without needing a change set.
      return RegisterCollection(db, UserName, collectionuri, displayname);
    }
    #endregion

    #region Privates

    private bool WriteChange(DbCommandContext db, WriteContext wc, ChangeSetFilterArgs e)
    {
      const string caller = "@WriteChange";

      object content =
      e.Change.Content;

      // Stream content is registered only when it has an original digest and a destination
      // repository; otherwise a warning is logged, and the change is still registered below.
      if (content is IStreamContent sc)
      {
        var digest =
        sc.OriginalDigest;

        if (digest != null)
        {
          var destination =
          WriteRepositorySelect(wc, sc);

          if (destination != null)
          {
            if (destination.Location != ".")
            {
              // A location other than "." is still registered, under that location.
              Warning(ShowWarnings, "W5016-13: " + caller + " non-default repository " + destination.Location + ".");
            }
            RegisterContent(db, digest, sc.Source,
                wc.CollectionID, destination.Location, sc.FileSize ?? 0, wc.ChangeSetID, 0, wc.ChangeSetOriginal.IsAggregate
              );
          }
          else
          {
            Warning(true, "W4262-05: content [" + content + "] repository unspecified, stream registration omitted.");
          }
        }
        else
        {
          Warning(true, "W4262-06: original digest was missing on [" + sc + "].");
        }
      }
      else if (content == null)
      {
        // Missing content is accepted silently except on file changes, which get a warning.
        if (e.Change.Kind == Template.file)
        {
          Warning(ShowWarnings,
              "W4272-05: file change did not have content.",
                  e.Change.ToDebugString(0)
            );
        }
      }
      else
      {
        // Any content that is neither IStreamContent nor null is rejected.
        throw new NotSupportedException("E4338-06: content [" + content + "] was not supported.");
      }
      // The first entry of Ancestors supplies the ContainerTime; with no ancestors it is null and
      // is sent as DBNull.
      var incarnation =
      e.Ancestors.FirstOrDefault()?.Incarnation;

      RegisterChange(db, wc, e.Path, e.Change, incarnation);

      return true;
    }

    private IRepository WriteRepositorySelect(WriteContext wc, IStreamContent sc)
    {
      // Precedence runs from the writer's OriginalRepository, to the content's SelectedRepository
      // if it is an IRepository, to DefaultRepository. For example, with no original repository
      // and content stored in the namespace repository, its "." location is used.
      return wc.OriginalRepository ?? sc.SelectedRepository as IRepository ?? DefaultRepository;
    }

    #endregion

    #region Privates/RegisterCollection

    private RegistrationResult RegisterCollection(DbCommandContext db, WriteContext wc)
    {
      return RegisterCollection(db, wc.UserName, wc.CollectionURI);
    }

    #endregion

    #region Privates/RegisterChangeSet

    private RegistrationResult RegisterCollection(DbCommandContext db, string username, string collectionuri = null, string displayname = null)
    {
      // Taking a new unique time on each call keeps the InstanceKey hash different even when the
      // same user registers the same URI again.
      var timestamp =
      UniqueTimeSource.GetUniqueTime();

      // SHA256 checksum to ensure uniqueness of stored procedure call:
      //
      var checksum =
      $"dorleria:4271:{username}:{collectionuri}:{DateTimeEncoding.EncodeBase36(timestamp)}".ToSHA256();

      db.PrepareProcedure("DORLERIA_P_CollectionRegister");
      db.AddParameter("UserName", username);
      db.AddParameter("CollectionURI", collectionuri);
      db.AddParameter("DisplayName", displayname);
      db.AddDateTimeParameter("IncarnationTime", timestamp);
      db.AddParameter("InstanceKey", checksum);

      return ExecuteRegistration(db);
    }

    private RegistrationResult RegisterChangeSet(DbCommandContext db, WriteContext wc, ChangeSet changeset)
    {
      // The change set is registered against the collection ID, so the collection must be
      // registered first.
      Check(wc.CollectionRegistration != null);

      db.PrepareProcedure("DORLERIA_P_ChangeSetWrite");
      db.AddParameter("UserName", wc.UserName);
      db.AddDateTimeParameter("Timestamp", wc.Timestamp);
      db.AddParameter("CollectionID", wc.CollectionID);
      db.AddParameter("ChangeSetIdentifier", changeset.ID);
      // Goes through the private helper because ChangeTime may be null, which is then sent as
      // DBNull.
      AddDateTimeParameter(db, "ChangeSetTime", changeset.ChangeTime);
      db.AddParameter("ChangeSetKey", wc.ChangeSetKey);
      db.AddParameter("OriginalRepositoryURI", wc.OriginalRepositoryURI);
      // Sent as 1 when IsAggregate is true, otherwise 0.
      db.AddParameter("IsAggregate", changeset.IsAggregate != false ? 1 : 0);

      return ExecuteRegistration(db);
    }

    private RegistrationResult RegisterChange(DbCommandContext db, WriteContext wc, IEnumerable<string> path, Change change, DateTime? cj)
    {
      Check(wc.ChangeSetRegistration != null);

      var rr = default(RegistrationResult);

      // Example: the path a, b, c gives ItemName "c", a ContainerPath built from a and b, and
      // Depth 2.
      var itemname =
      path.Last();

      var itempath =
      path.Reverse().Skip(1).Reverse().ToPath();

      db.PrepareProcedure("DORLERIA_P_ChangeWrite");
      db.AddParameter("UserName", wc.UserName);
      db.AddDateTimeParameter("Timestamp", wc.Timestamp);
      db.AddParameter("CollectionID", wc.CollectionID);
      db.AddParameter("ChangeSet", wc.ChangeSetID);
      AddDateTimeParameter(db, "ContainerTime", cj);
      db.AddParameter("ContainerPath", itempath);
      db.AddParameter("ItemName", itemname);
      db.AddParameter("Depth", path.Count() - 1);
      db.AddParameter("Kind", (int) change.R.Kind);
      // Times missing on the change fall back to the change set's ChangeTime, which
      // DB4183Namespace.Write stamps when it is absent.
      AddDateTimeParameter(db, "IncarnationTime", change.R.Incarnation ?? wc.ChangeSetOriginal.ChangeTime);
      AddDateTimeParameter(db, "ChangeTime", change.R.ChangeTime ?? wc.ChangeSetOriginal.ChangeTime);

      if (change.Content is IStreamContent sv)
      {
        db.AddParameter("ContentKey", sv.OriginalDigest);
        db.AddParameter("FileSize", sv.FileSize);
      }
      else if (change.Content != null)
      {
        throw new NotSupportedException("E4186-06: change content [" + change.Content + "] was not accepted.");
      }
      rr = ExecuteRegistration(db);

      Trace(ShowWrite, "M4185-15: DORLERIA collection " + wc.CollectionURI.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " " + rr.Disposition.ToString().PadRight(16) + " " + path.ToPath().Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ":", db.ToDebugString());

      // Copies the times the database returned back onto the change; when the procedure returned
      // fewer than five columns, these are default DateTime values.
      change.WithIncarnation(rr.IncarnationTime)
            .WithChangeTime(rr.ChangeTime);

      return rr;
    }

    internal RegistrationResult RegisterContent(DbCommandContext db, byte[] contentkey, string streamlocator, int collectionid, string repositoryuri, long contentlength = 0, int changesetid = 0, int contentclass = 0, bool isaggregated = false)
    {
      var timestamp =
      UniqueTimeSource.GetUniqueTime();

      // The locator is sent both as UTF-8 bytes and as the SHA-256 of those bytes.
      var locatorutf8 =
      streamlocator.ToUTF8();

      var locatorsha256 =
      locatorutf8.ToSHA256();

      db.PrepareProcedure("DORLERIA_P_StreamWrite");
      db.AddDateTimeParameter("Timestamp", timestamp);
      db.AddParameter("CollectionID", collectionid);
      db.AddParameter("RepositoryURI", repositoryuri);
      db.AddParameter("ContentKey", contentkey);
      db.AddParameter("ContentLength", contentlength);
      db.AddParameter("StreamLocator", locatorutf8);
      db.AddParameter("LocatorDigest", locatorsha256);
      db.AddParameter("ChangeSet", changesetid);
      db.AddParameter("ContentClass", contentclass);
      db.AddParameter("IsAggregated", isaggregated != false ? 1 : 0);

      var rr =
      ExecuteRegistration(db);

      return rr;
    }

    #endregion

    #region Privates

    /// <summary>
    /// Add parameter.
    /// </summary>
    private IDbDataParameter AddDateTimeParameter(DbCommandContext db, string name, DateTime? value)
    {
      // Typed as DateTime2, with null mapped to DBNull, for nullable inputs; non-null values
      // elsewhere use the context's own AddDateTimeParameter.
      var p = db.AddParameter(name, null);
      p.DbType = DbType.DateTime2;
      p.Value = value.HasValue ? (object) value.Value : DBNull.Value;
      return p;
    }

    public RegistrationResult ExecuteRegistration(DbCommandContext db)
    {
      var writer = db.Command;
      var text = writer.CommandText;

      var exception = default(Exception);
      var result = default(RegistrationResult);

      try
      {
        using (var reader = writer.ExecuteReader())
        {
          // Only the first row is read: Tag, ID and disposition (null means Unmodified), plus both
          // times when the row has at least five columns.
          if (reader.Read())
          {
            result = new RegistrationResult();
            result.Tag = reader.GetInt32(0);
            result.ID = reader.GetInt32(1);
            result.Disposition = reader.IsDBNull(2) ? RegistrationDisposition.Unmodified : (RegistrationDisposition) reader.GetInt32(2);
            if (5 <= reader.FieldCount)
            {
              result.IncarnationTime = reader.GetDateTime(3);
              result.ChangeTime = reader.GetDateTime(4);
            }
          }
          else
          {
            // A procedure that returns no row is treated as a failure.
            throw new InvalidOperationException("E4183-06: DORLERIA procedure " + text.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " failed to deliver a result record.");
          }
        }
      }
      catch (Exception error)
      {
        throw (exception = error).PreserveStackTrace();
      }
      finally
      {
        // Runs on success and on failure, passing the exception when one occurred.
        TraceSP(db, exception);
      }
      return result;
    }
    #endregion
  }
}
