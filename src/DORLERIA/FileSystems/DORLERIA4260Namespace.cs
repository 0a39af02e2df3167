#region using
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Database;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;
using DORLERIA.Repositories;
using DORLERIA.Streams;
using Common;
using Common.Data;
using Common.Stateful;
using Security.Context;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
#endregion

namespace DORLERIA.FileSystems
{
  /// <summary>
  /// The file system interface.
  /// </summary>
  public class DORLERIA4260Namespace : DB4183Namespace, INamespaceEvents
  {
    #region fields

    /// <summary>
    /// The binding is built on first use, so ConnectionString can still be set after construction
    /// and before the first connection is opened.
    /// </summary>
    private readonly Lazy<DatabaseBinding> _binding;

    #endregion
    #region construction

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    public DORLERIA4260Namespace(DORLERIA4260FileSystem fs, string uri,
      string containerfile, ISecurityContext security, DORLERIA4260Options options = DORLERIA4260Options.None) : base(uri)
    {
      ID = ObjectIDFactory.Allocate();
      FS = fs ?? throw new ArgumentNullException(nameof(fs));
      ContainerFile = containerfile;
      Security = security;
      Options = options;

      // Deferring ValidateBinding also defers schema installation until a connection is first
      // needed.
      _binding = new Lazy<DatabaseBinding>(ValidateBinding);

      // ShowSecurity is constant false, so this block never runs as written.
      if (ShowSecurity)
      {
        Warning(null == security, "W4350-18: no security specified for " + uri.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
        Trace(null != security, "W4350-18: using security " + security.UserName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
      }
    }

    /// <summary>
    /// Gets a string representation.
    /// </summary>
    public override string ToString()
      => base.ToString() + "(" + ID.ToString() + ")";

    #endregion
    #region properties

    /// <summary>
    /// Gets the container file.
    /// </summary>
    public string ContainerFile { get; }

    /// <summary>
    /// Gets or sets an explicit connection string.
    /// </summary>
    public string ConnectionString { get; set; }

    /// <summary>
    /// Gets the database binding.
    /// </summary>
    protected DatabaseBinding Binding
      => _binding.Value;

    /// <summary>
    /// Gets the owning file system.
    /// </summary>
    protected DORLERIA4260FileSystem FS { get; }

    /// <summary>
    /// Gets the instance identifier.
    /// </summary>
    protected int ID { get; }

    /// <summary>
    /// Gets the repository manager.
    /// </summary>
    protected IRepositoryManager Manager
      => RepositoryManager.Instance;

    /// <summary>
    /// Gets the options.
    /// </summary>
    protected DORLERIA4260Options Options { get; }

    /// <summary>
    /// Gets the security context.
    /// </summary>
    public sealed override ISecurityContext Security { get; }

    #endregion
    #region shadowables

    /// <summary>
    /// Gets if verbose tracing is enabled.
    /// </summary>
    protected override bool Verbose
      => base.Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIANamespaceVerboseTraceFlag));

    /// <summary>
    /// Gets if init tracing is enabled.
    /// </summary>
    protected bool ShowSetup
      => ClassTrace.IsTraceEnabled(typeof(DORLERIANamespaceSetupTraceFlag));

    /// <summary>
    /// Gets if locator writes are shown.
    /// </summary>
    protected bool ShowLocatorWrites
      => false;

    /// <summary>
    /// Gets if security is traced.
    /// </summary>
    protected bool ShowSecurity
      => false;

    /// <summary>
    /// Gets if notifications are traced.
    /// </summary>
    protected bool ShowNotifications
      => ClassTrace.IsTraceEnabled(typeof(DORLERIANamespaceNotificationsTraceFlag));

    /// <summary>
    /// An explicit ConnectionString wins; otherwise one is built from the container file and the
    /// security context.
    /// </summary>
    private DatabaseBinding ValidateBinding()
    {
      var csb = ConnectionString ?? BuildConnectionString();
      var binding = DbConnectionFactory.GetBinding(csb);
      Trace(Verbose, "M4262-04: using database [" + binding.ConnectionClassType.Name + "]:", binding.ToDebugString());

      // An installation failure is only logged, and the binding is still returned, so later
      // database calls may fail instead of this one.
      try
      {
        DORLERIA4260DatabaseInstaller.Install(binding);

      }
      catch (Exception e)
      {
        Warning(true, "E5027-03: database schema DORLERIA installation failed:", csb, e);
      }

      return binding;
    }
    
    /// <summary>
    /// Validates repository.
    /// </summary>
    protected override IStreamRepository ValidateRepository()
      => Manager.LocalStreamCache;

    #endregion
    #region functions

    /// <summary>
    /// Gets a database connection.
    /// </summary>
    public override System.Data.IDbConnection GetConnection()
      => Binding.Factory();

    /// <summary>
    /// Override for content retrieval.
    /// </summary>
    public override Stream GetContent(IStreamContent argument)
      => argument.GetContent();

    /// <summary>
    /// Gets a repository instance.
    /// </summary>
    protected override object ResolveRepository(string uri)
      => RepositoryManager.Instance.GetRepositoryLocator(uri);
    
    /// <summary>
    /// Implementor writes a dynamic stream to persistent store.
    /// </summary>
    protected override IStreamContent WriteDynamicContent(IStreamContent argument)
    {
      // The source stream is copied into a new DORLERIAStream and the new content points at that
      // stream's persisted locator, not at the original source.
      IStreamContent nc;
      using (var rs = argument.GetContent())
      {
        using (var lsd = new DORLERIAStream())
        {
          rs.CopyTo(lsd);
          var lsl = lsd.PersistedLocator;
          nc = new DORLERIA4260Content(FS, lsl);
        }
      }
      return nc;
    }

    /// <summary>
    /// Implementor handles new change-set inserted here.
    /// </summary>
    protected override void OnChangeSetInserted(ChangeSet cset)
    {
      // The base handler runs before file system notification and events, so subscribers see the
      // change set already recorded.
      base.OnChangeSetInserted(cset);

      Trace(ShowNotifications, "M4434-11: collection " + FS.CollectionName + " change-set" + (cset.IsAggregate ? " aggregate" : "") + " inserted:", cset.ToDebugString());
      FS.OnChangeSetInserted(cset);

      // Aggregate change sets only repackage earlier ones, so events are raised for original
      // change sets only, to avoid reporting the same change twice.
      if (!cset.IsAggregate)
      {
        Inserted?.Invoke(this, new NamespaceEventArgs(NamespaceEventCode.Inserted, cset));
        Completed?.Invoke(this, new NamespaceEventArgs(NamespaceEventCode.Completed, cset));

        // A change set counts as a manifest update when it holds a change for "manifest.xml"; the
        // flag passed on is true when that manifest is not user visible.
        var mani = IsManifestIncluded(cset);
        if (null != mani)
        {
          ManifestChanged?.Invoke(this, new NamespaceEventArgs(NamespaceEventCode.ManifestChanged, cset));
          FS.OnManifestChanged(cset, !mani.IsUserVisible());
        }
      }
    }
    
    /// <summary>
    /// Gets notification if change-sets are inserted.
    /// </summary>
    public event NamespaceEventHandler Inserted;

    /// <summary>
    /// Gets notification if item is successfully installed.
    /// </summary>
    public event NamespaceEventHandler Completed;

    /// <summary>
    /// Gets notification if attribute(s) are set.
    /// </summary>
    public event NamespaceEventHandler AttributeSet;

    /// <summary>
    /// Gets notification if attribute(s) are deleted.
    /// </summary>
    public event NamespaceEventHandler AttributeDeleted;

    /// <summary>
    /// The event implementor raises this event when a manifest file is committed.
    /// </summary>
    public event NamespaceEventHandler ManifestChanged;

    protected override ReadOptions OnReadBefore(ReadOptions query)
    {
      query = base.OnReadBefore(query);
      // Reads with no content source fall back to the owning file system.
      query.ContentSource = query.ContentSource ?? FS;
      return query;
    }

    protected override ChangeSet OnReadAfter(ChangeSet cset)
    {
      cset = base.OnReadAfter(cset);

      return cset;
    }

    #endregion
    #region helpers

    /// <summary>
    /// Catalog, provider and driver are fixed; only the data source varies with ContainerFile.
    /// </summary>
    private string BuildConnectionString()
    {
      var nvc = new NameValueCollection()
      {
        {"Provider", "VDB"},
        {"Data Source", ContainerFile},
        {"BlockDeviceDriver", "cs:"},
        {"Initial Catalog", "AONFS4260"}
      };

      InstallSecurity(nvc);

      return nvc.ToAttributeList();
    }

    /// <summary>
    /// Only ICredential contexts add Security and KeyID entries; any other context leaves the
    /// connection string unprotected and only logs a warning.
    /// </summary>
    private void InstallSecurity(NameValueCollection p)
    {
      if (null != Security)
      {
        if (Security is global::Security.P4363.ICredential cred)
        {
          Trace(ShowSecurity, "M4298-01: using protection method " + Security.DeviceProtectionMethod + ".");
          var service = global::Security.P4363.ProtectionManager.Instance.GetService(Security.DeviceProtectionMethod);
          Trace(ShowSecurity, "M4298-07: credential " + cred.KeyIdentifier + " register at [" + cred + "] ...");
          // The credential is registered with the protection service before the connection string
          // names its key, so the database can resolve KeyID when it opens.
          service.AddCredential(cred);

          p.Add("Security", Security.DeviceProtectionMethod);
          p.Add("KeyID", cred.KeyIdentifier);
        }
        else
        {
          Warning(true, "W4279-15: credential [" + Security + "] was not supported.");
        }
      }
    }
    
    /// <summary>
    /// Gets the status of the replication for the collection.
    /// </summary>
    public Replication.Data.CollectionReplicationStatus GetReplicationStatus()
    {
      // When no status row exists, an empty status with an empty publication list is returned, so
      // callers never get null.
      using (var db = new DbCommandContext(GetConnection(), true))
      {
        var status = Replication.DORLERIAReplicationDA.QueryReplicationStatus(db, URI)
          .FirstOrDefault();
        return status ?? new Replication.Data.CollectionReplicationStatus()
        {
          Publications = new List<Replication.Data.CollectionPublisherStatus>()
        };
      }
    }



    /// <summary>
    /// Tests whether change-set has a manifest update.
    /// </summary>
    private Change IsManifestIncluded(ChangeSet cset)
    {
      Change change = null;

      if (!cset.IsAggregate)
      {
        var c = cset.ExtractChange("manifest.xml");
        if (null != c)
          change = c;
      }
      
      return change;
    }

    /// <summary>
    /// Converts shareset repository identities to locators.
    /// </summary>
    private RepositoryLocatorList ConvertUriToLocatorList(IEnumerable<string> urilist)
      => new RepositoryLocatorList(urilist.Select(u => RepositoryManager.Lookup(u)));

    #endregion
  }
}
