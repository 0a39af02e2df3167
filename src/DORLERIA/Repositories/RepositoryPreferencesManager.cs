/*
 * Keeps per-repository preferences in a DataSet with a Locations table keyed by canonical location
 * and a Storages table keyed by storage key. Each public call wraps its request in an event,
 * queues it and returns that event's task; the constructor routes update, read and write events
 * through ProcessUserRequest to the worker methods that read and change the dataset. UpdateWork
 * merges session or monitor status into the rows, and WriteWork sets a single column. Both accept
 * their changes and then queue a DataSetModifiedEvent. GetSettingsWork reads Locations rows
 * through a DataView and turns each into a RepositorySettings object.
 */
#undef DEBUG // comment to activate DEBUG-mode

using System;
using System.Linq;
using System.Threading.Tasks;

using System.Data;

using Common;

using DORLERIA.Interfaces;
using DORLERIA.Converters;
using DORLERIA.Serialization;
using DORLERIA.Repositories.Preferences;
using DORLERIA.Repositories.Data;

using RPDataSet = DORLERIA.Repositories.Preferences.RepositoryPreferencesDataSet;
using RSettings = DORLERIA.Repositories.Data.RepositorySettings;
using RStatus = DORLERIA.Repositories.Data.RepositorySessionStatus;
using RQuery = DORLERIA.Repositories.Data.RepositoryQuery;

namespace DORLERIA.Repositories
{
  public class RepositoryPreferencesManager : DataSetMapper<RepositoryPreferencesDataSet>, IRepositoryPreferences
  {
    public RepositoryPreferencesManager(IFileAccessor accessor)
      : base()
    {
      // A null accessor is rejected here, so Accessor is never null after construction.
      Accessor = accessor ?? throw new System.ArgumentNullException(nameof(accessor));

      // Each event type is bound to its worker, which ProcessUserRequest runs when the queued
      // event is processed.
      AddHandler<UpdateEvent>(e => ProcessUserRequest(e, UpdateWork));
      AddHandler<GetSettingsEvent>(e => ProcessUserRequest(e, GetSettingsWork));
      AddHandler<WriteEvent>(e => ProcessUserRequest(e, WriteWork));
    }

    protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(RepositoryPreferencesManager));

    protected override bool ShowSummary => Verbose;

    protected override RPDataSet CreateDataSet() => new RepositoryPreferencesDataSet();

    public override IFileAccessor Accessor { get; }

    public Task<RSettings[]> GetSettings(RepositoryQuery query = null)
    {
      return QueueEvent(new GetSettingsEvent(query)).Task;
    }

    /// <summary>
    /// Returns the first matching settings record, or null when no Locations row has this exact
    /// Location string.
    /// </summary>
    public async Task<RSettings> GetSettings(IRepositoryLocator repository)
    {
      var setting = await GetSettings(new RepositoryQuery() { Location = repository.Location });
      return setting.FirstOrDefault();
    }

    public async Task<IRepositoryLocator[]> GetSearchRepositories()
    {
      // single call to settings dataset
      var ss = await GetSettings(new RepositoryQuery() { IsSearchRepository = true });
      // Only settings with a positive SearchPriority are kept, and each is resolved through
      // RepositoryManager.Lookup; for example, priorities 10, 0 and 9 keep the first and third.
      return ss.Where(s => 0 < s.SearchPriority)
                     .Select(s => RepositoryManager.Lookup(s.Location)).ToArray();
    }

    public Task Save() => QueueEvent(new SaveEvent()).Task;

    /// <summary>
    /// The priority is written straight into the SearchPriority column through WriteWork, so unlike
    /// UpdateWork it can also lower the value; the task faults if no row exists for the location.
    /// </summary>
    public Task SetSearchPriority(IRepositoryLocator repository, int priority)
    {
      return WriteSettings(repository, "SearchPriority", priority);
    }

    /// <param name="argument">either [RepositorySessionStatus] or [RepositoryMonitorStatus]</param>
    public Task Update(object argument)
    {
      // The constructor is chosen from the runtime type; null throws ArgumentNullException and any
      // other type throws ArgumentException, both synchronously, before anything is queued.
      UpdateEvent e =
          (argument is RStatus sstat) ? new UpdateEvent(sstat)
         : (argument is RepositoryMonitorStatus mstat) ? new UpdateEvent(mstat)
         : throw (argument is null ? new ArgumentNullException(nameof(argument))
         : new ArgumentException("E4936-02: argument [" + argument + "] was not supported."));

      return QueueEvent(e).Task;
    }

    public Task WriteSettings(IRepositoryLocator repository, string settingkey, object value)
    {
      return QueueEvent(new WriteEvent(repository.Location, settingkey, value)).Task;
    }

    #region event worker functions

    bool UpdateWork(UpdateEvent e)
    {
      RStatus update = e.SessionStatus;
      RepositoryFeature features = 0;
      int priority = 0;

      // Pending changes are accepted first so that the HasChanges check at the end reflects only
      // this update.
      if(DS.HasChanges())
      {
        Warning(true, "W5156-08: dataset has changes already, accepting.");
        DS.AcceptChanges(); // ignore existing changes, apply new update
      }

      // This can happen when a monitor status carries no Session; the event still completes
      // successfully.
      if(update == null)
      {
        Warning(true, "W5002-14: repository session status required, ignored update.");
        return true;
      }

      string location;
      string displayname;

      // A monitor status supplies both location and display name, while a plain session status
      // leaves DisplayName untouched.
      RepositoryMonitorStatus monitor = e.MonitorStatus;
      if(monitor != null)
      {
        location = monitor.Location;
        displayname = monitor.DisplayName;
        Trace(Verbose, "M4936-01: repository " + location + " write [MonitorStatus]:",
          ObjectDebugFormatter.ToDebugString(monitor));
      }
      else
      {
        location = update.Location;
        displayname = null;
        Trace(Verbose, "M4936-04: repository " + location + " write [SessionStatus]:",
          ObjectDebugFormatter.ToDebugString(update));
      }

      // The canonical form is the primary key of Locations, so different spellings of one location
      // share a row.
      string canonical = UriDiscriminator.GetCanonicalLocation(location);

      // A user catalog service gives priority 10 and a publication service gives 9; because of
      // Math.Max, having both yields 10 with both feature flags set.
      var services = update?.RepositoryServices;
      if(services != null)
      {
        if(services.Contains("cube/people-4981"))
        {
          priority = 10;
          features |= RepositoryFeature.IsUserCatalog;
        }

        if(services.Contains("quasadex:publishing:p4953-03"))
        {
          priority = Math.Max(priority, 9);
          features |= RepositoryFeature.IsPublicationCatalog;
        }
      }

      DataRow row = DS.Locations.Rows.Find(canonical); // search indexed primary key
      if(row == null)
      {
        row = DS.Locations.NewRow();
        row["Location"] = canonical;
        DS.Locations.Rows.Add(row);
        Trace(ShowModifications, LogSeverity.pimp, "M4984-09: location " + canonical.Quote() + " inserted.");
      }

      if(!String.IsNullOrWhiteSpace(displayname))
      { WriteField(row, "DisplayName", displayname); }

      if(update.Owner != null)
      { WriteField(row, "Owner", update.Owner); }

      if(update.StorageKey != null)
      { WriteField(row, "StorageKey", update.StorageKey); }

      int currentpriority = ReadFieldInt32(row, "SearchPriority", true, 0);
      // Updates only raise the priority: stored 9 with derived 10 writes 10, while stored 10 with
      // derived 9 leaves 10.
      if(0 < priority && currentpriority < priority)
      {
        Trace(true, LogSeverity.highlight, "M4982-20: updating [SearchPriority] for " + location + " ...");
        WriteField(row, "SearchPriority", priority);
      }

      var currentfeatures = (RepositoryFeature)ReadFieldInt32(row, "Features", true, 0);
      // Derived features replace the stored value rather than being OR-ed in; when no feature is
      // derived, the stored value is kept.
      if(features != 0 && currentfeatures != features)
      { WriteField(row, "Features", features); }

      // The storage row is looked up and created only when the session reports a StorageKey.
      if(update.StorageKey != null)
      {
        // Storages is keyed by the raw StorageKey byte array.
        DataRow srow = DS.Storages.Rows.Find(update.StorageKey);
        if(srow == null)
        {
          srow = DS.Storages.NewRow();
          srow["StorageKey"] = update.StorageKey;
          DS.Storages.Rows.Add(srow);
          Trace(ShowModifications, LogSeverity.pimp, "M4984-10: storage " + DigestFormatter.To20String(update.StorageKey) + " inserted.");
        }

        // CanWrite and Owner are written on every such update, so the Storages row always mirrors
        // the latest session.
        WriteField(srow, "CanWrite", update.CanWrite());
        WriteField(srow, "Owner", update.Owner);
      }

      // A DataSetModifiedEvent is queued only when this update changed something, so repeating an
      // identical update does not trigger a write.
      if(DS.HasChanges())
      {
        DS.AcceptChanges();
        // changed dataset write queued
        QueueEvent(new DataSetModifiedEvent());
      }

      return true;
    }

    /// <summary>
    /// e.Key must name a column of Locations, because the DataRow indexer throws for unknown names;
    /// a missing row raises FileNotFoundException.
    /// </summary>
    bool WriteWork(WriteEvent e)
    {
      // single row
      DataRow row = DS.Locations.Rows.Find(e.Location);
      if(row != null)
      {
        row[e.Key] = e.Value;
      }
      else
      { throw new System.IO.FileNotFoundException("E4842-07: repository settings record not found."); }

      // Unlike UpdateWork, this path accepts changes and queues the modified event even when the
      // value did not change.
      DS.Locations.AcceptChanges();

      // changed dataset write queued
      QueueEvent(new DataSetModifiedEvent());

      return true;
    }

    bool GetSettingsWork(GetSettingsEvent e)
    {
      var query = e.Query;
      DataView view = new DataView(DS.Locations);
      // A null query or a null Location leaves the view unfiltered, so every Locations row is
      // returned.
      string location = query?.Location;

      // Quote wraps the value for the DataView filter expression.
      if(location != null)
      { view.RowFilter = "Location = " + location.Quote(); }

      e.Result = view.Cast<DataRowView>()
             .Select(r => ConvertSettings(r.Row))
             .ToArray();

      return true;
    }

    RSettings ConvertSettings(DataRow lrow)
    {
      RSettings s = new RSettings();

      s.Location = (lrow["Location"] as string);
      s.StorageKey = (lrow["StorageKey"] as byte[]);
      s.SearchPriority = ReadFieldInt32(lrow, "SearchPriority", true, 0);
      s.DisplayName = (lrow["DisplayName"] as string);

      object status = lrow["LastServerTimestamp"];
      // A DBNull or any other non-DateTime value leaves LastStatus at its default.
      if(status is DateTime ts)
      { s.LastStatus = ts; }

      // CanWrite is filled only when a Storages row exists for the location's storage key.
      DataRow srow = DS.Storages.Rows.Find(s.StorageKey);
      if(srow != null)
      { s.CanWrite = (bool)srow["CanWrite"]; }

      return s;
    }

    #endregion

    #region internal classes

    class UpdateEvent : Common.Stateful.StatefulObject.WaitableEventTaskBase<int>
    {
      public UpdateEvent(RStatus sessionstatus)
        : base()
      {
        SessionStatus = sessionstatus ?? throw new System.ArgumentNullException(nameof(sessionstatus));
      }

      public UpdateEvent(RepositoryMonitorStatus monitorstatus)
        : base()
      {
        MonitorStatus = monitorstatus;
        // Session is taken from the monitor status and may be null, which UpdateWork handles; a
        // null monitor status is not guarded here.
        SessionStatus = MonitorStatus.Session;
      }

      public RStatus SessionStatus { get; }

      public RepositoryMonitorStatus MonitorStatus { get; }
    }

    private class WriteEvent : Common.Stateful.StatefulObject.WaitableEventTaskBase<int>
    {
      public WriteEvent(string location, string settingkey, object value)
        : base()
      {
        Location = location;
        Key = settingkey;
        Value = value;
      }

      public string Location { get; }

      public string Key { get;  }

      public object Value { get; }
    }

    class GetSettingsEvent : Common.Stateful.StatefulObject.WaitableEventTaskBase<RSettings[]>
    {
      public GetSettingsEvent(RQuery query)
        : base()
      { Query = query; }

      public RQuery Query { get; }
    }

    #endregion

  } // class RepositoryPreferencesManager

} // name space
