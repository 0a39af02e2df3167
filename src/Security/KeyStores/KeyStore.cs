/*
 * Keeps key objects in memory, indexed by identifier and by label, and backs them with a catalog
 * that is loaded once through UseCatalog. Public operations lock SyncRoot through a MethodContext;
 * the lookup, label and queue helpers use ValidateLockAcquired to check that the calling thread
 * already holds that lock. Key objects report their state changes back through QueueCatalogUpdate,
 * MCapture and MDiscard. Queued updates are written to the catalog by ConcludeMethod when the
 * outermost MethodContext is disposed. Derived stores supply OImportKey, which turns raw key data
 * into key objects.
 */
using Common;
using Security.Diagnostics;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.Catalogs;
using Security.Interfaces.KeyStores;
using Security.Methods.Asymmetric;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Security.KeyStores {
  public abstract class KeyStore : ContextBoundObject, IKeyStoreImplementation {
    /// <summary>
    /// Exposed as SyncRoot; MethodContext, UseCatalog and SetLabel lock on this object.
    /// </summary>
    readonly object _lockobj = new object();
    /// <summary>
    /// A Dictionary with the default comparer, so lookups are exact and case-sensitive against the
    /// trimmed, normalized form that KeyObject.AddLabel stores.
    /// </summary>
    readonly Dictionary<string, KeyObject> _labels;
    ISecurityProtocolInitialization _privacyprotection;
    /// <summary>
    /// Collects each exception raised while loading catalog records; LoadCatalog combines them into
    /// the KeyStoreOpenException.
    /// </summary>
    protected readonly List<Exception> _loadingerrors = new List<Exception>();
    /// <summary>
    /// Filled by QueueCatalogUpdate and flushed to the catalog by ConcludeMethod.
    /// </summary>
    readonly CatalogUpdateQueue _updatequeue;
    readonly KeyCollection _keys;
    protected KeyStore() {
      _keys = new KeyCollection();
      _labels = new Dictionary<string, KeyObject>();
      _updatequeue = new CatalogUpdateQueue(); }
    protected ICatalog Catalog { get; private set; }
    protected internal object SyncRoot { get { return _lockobj; } }
    #region properties
    protected virtual bool ShowVerbose { get { return ClassTrace.IsTraceEnabled(typeof(KeyStoreVerboseTraceFlag)); } }
    /// <summary>
    /// Warnings are also shown whenever verbose tracing is on.
    /// </summary>
    protected virtual bool ShowWarnings { get { return ShowVerbose || ClassTrace.IsTraceEnabled(typeof(KeyStoreWarningsTraceFlag)); } }
    protected virtual bool ShowLoading { get { return ClassTrace.IsTraceEnabled(typeof(KeyStoreLoadingTraceFlag)); } }
    protected virtual bool ShowSaving { get { return ClassTrace.IsTraceEnabled(typeof(KeyStoreSavingTraceFlag)); } }
    protected virtual bool ShowExport { get { return ClassTrace.IsTraceEnabled(typeof(KeyStoreExportTraceFlag)); } }
    public byte[] Instance { get; set; }
    /// <summary>
    /// Key store identifcation label.
    /// </summary>
    public string Label { get; private set; }
    public ISecurityProtocolInitialization PrivacyProtection { get { return _privacyprotection; } }
    public bool IgnoreLoadingErrors { get; set; } 
    #endregion
    #region debug
    /// <summary>
    /// The DEBUG conditional removes these calls from builds without that symbol; only this
    /// overload writes a log entry.
    /// </summary>
    [Conditional("DEBUG")]
    protected void Trace(bool condition, LogSeverity severity, string message, params object[] data) {
      if (condition) { Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit(); }
    }
    [Conditional("DEBUG")]
    protected void Trace(bool condition, string message, params object[] data) { }
    [Conditional("DEBUG")]
    protected void Trace(string message, params object[] data) { }
    [Conditional("DEBUG")]
    protected void TraceLoading(string message, params object[] data) { }
    public string ToDebugString() {
      // The context takes the store lock, or joins an outer context, so the key collection cannot
      // change while it is listed.
      using (new MethodContext(this)) {
        var b = new StringBuilder();
        b.Append("store [" + GetType().Name + "]");
        if (Catalog != null) b.Append(" catalog [" + Catalog?.ToString() + "]");
        b.AppendLine(":");
        foreach (var seo in _keys.Keys) {
          b.Append(seo.KeyID.ToBase32());
          b.Append(" ");
          // Flags in column order are P for a private part, T trusted, S persisted and C
          // certificate attribute; a private, trusted, unsaved certificate key prints "<id> PT C -
          // ". Here P means private, whereas KeyObject.ToString uses $ for private and P for
          // persisted.
          b.Append(seo.HasPrivate ? "P" : " ");
          b.Append(seo.IsTrusted ? "T" : " ");
          b.Append(seo.IsPersisted ? "S" : " ");
          var iscert = seo.HasAttribute((int)KeyAttribute.Certificate);
          b.Append(iscert ? "C" : " ");
          b.Append(" - ");
          if (seo.Labels.Any()) { b.Append(" labels("); b.Append(seo.Labels.ToSeparatorList()); b.Append(")"); }
          if (seo.Qualifiers.Any()) { b.Append(" qualifiers("); b.Append(seo.Qualifiers.ToSeparatorList()); b.Append(")"); }
          b.AppendLine();
        }
        return b.ToString();
      }
    } 
    public override string ToString() {
      // For example "TypeName(0012ABCD)": the hash code as eight uppercase hexadecimal digits.
      return GetType().Name + "(" + GetHashCode().ToString("X8") + ")";
    }
    #endregion
    #region IDisposable and IServiceProvider implementation
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    /// <summary>
    /// There is nothing to release at this level; derived stores override this method to free their
    /// own resources.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
    }
    public virtual object? GetService(Type stype) {
      // Returns this store for any type it is or derives from, including an implemented interface,
      // and null otherwise.
      if (stype.IsAssignableFrom(GetType())) return this;
      return null;
    } 
    #endregion
    #region IKeyStoreImplementation implementation
    /// <summary>
    /// Must be called by factory class after initialization is complete.
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    public void UseCatalog(ICatalog catalog) {
      lock (SyncRoot) {
        // Only one catalog can ever be attached. Catalog is assigned before loading, so a later
        // call throws even if the first load failed.
        if (Catalog != null) throw new InvalidOperationException("E3506-02: key store is already associated with a catalog.");
        Catalog = catalog;
        LoadCatalog(); } }
    public void SetLabel(string label) {
      // The pattern rejects text with a line break before its last character, such as "a\nb";
      // "a\n" and "" pass.
      if (label == null || !_labelvalidation.IsMatch(label)) throw new ArgumentException("E4649-05: key-store label missing or malformed.");
      lock (SyncRoot) {
        // Setting the same label again is accepted and runs OnLabelAssigned again; a different
        // label throws.
        if (Label != null && label != Label) throw new InvalidOperationException("E3273-02: cannot change the label of a key store.");
        Label = label;
        OnLabelAssigned(); } }
    protected static readonly Regex _labelvalidation = new Regex("^.*$");
    public void SetProtection(ISecurityProtocolProtection protection) {
      // Only protections that also implement ISecurityProtocolInitialization are accepted; null
      // fails the type test and throws ArgumentException.
      if (protection is ISecurityProtocolInitialization pinit) OnProtectionAssigning(pinit);
      else throw new ArgumentException("E3332-24: security protection [" + protection?.ToString() + "] was not accepted.");
    }
    protected virtual void OnProtectionAssigning(ISecurityProtocolInitialization protection) {
      _privacyprotection = protection; }
    private bool LoadCatalog() {
      TraceLoading($"key-store read entire catalog \n[{ Catalog.ToString() }]");
      // Example: three records with one failure give succeeded 2 and failed 1; that throws unless
      // IgnoreLoadingErrors is set, in which case the method returns false.
      int succeeded = 0; int failed = 0;
      foreach (var record in Catalog.Read()) {
        // Each record is loaded on its own, so one bad record does not stop the rest.
        try { LoadKeyObject(record); succeeded++; }
        catch (Exception x) {
          _loadingerrors.Add(x);
          if (ShowWarnings) {
            Log.CreateWarning()
              .WithHeader("W4089-10: key-store [" + this.ToString() + "] failed to load catalog record " + Common.DigestFormatter.To20String(record.KeyID) + " (ignored):")
              .WithFormattedData(record)
              .WithExceptionData(x)
              .Submit(); }
          failed++; } }
      if (0 < failed) {
        var msg = $"E5254-21: key-store {Label.Quote()} loaded " + succeeded + " record(s) with " + failed + " error(s) from catalog [" + Catalog?.ToString() + "].";
        // With IgnoreLoadingErrors set, the failures remain only in _loadingerrors and in the
        // warning log.
        if (!IgnoreLoadingErrors) throw new KeyStoreOpenException(msg, _loadingerrors.CombineToOne()); }
      return failed == 0; }
    #endregion
    /*
     *  methods used by the key-store implementer 
     *  locking required
     * 
     */
    public KeyObject GetKeyObjectByLabel(string label) {
      // Returns null when no key holds the label.
      ValidateLockAcquired(); //outer method must lock
      _labels.TryGetValue(label, out var seo);
      return seo; }
    public KeyObject? GetKeyObjectByKeyIdentifier(byte[] keyid) {
      ValidateLockAcquired();
      _keys.TryGetValue(keyid, out var seo);
      return seo; }
    /// <summary>
    /// Validates the format of a key label for the key-object.
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    public void SetKeyLabel(KeyObject seo, string label) {
      ValidateLockAcquired();
      // Only checks the format; neither the key nor the label map is changed.
      if (!_labelvalidation.IsMatch(label)) throw new ArgumentException("malformed key label.");
    }
    /// <summary>
    /// Adds the key object to the catalog queue to be updated when the key store releases its lock.
    /// </summary>
    public void QueueCatalogUpdate(KeyObject seo) {
      // Queued items wait until ConcludeMethod runs, normally from the Dispose of the outermost
      // MethodContext.
      ValidateLockAcquired(); _updatequeue.Add(seo); 
    }
    public void ConcludeMethod() {
      ValidateLockAcquired(); _updatequeue.Apply(Catalog);
    }
    /// <summary>
    /// Self-locking method.
    /// </summary>
    public virtual KeyInfo[] GetKeyInfos() {
      // The array is built under the lock and stays usable after the lock is released.
      var list = new List<KeyInfo>();
      using (new MethodContext(this)) {
        foreach (var seo in _keys.Keys) {
          list.Add(ConvertToInfo(seo)); } }
      return list.ToArray();
    }
    public virtual KeyInfo GetKeyInfo(Key key) {
      using (new MethodContext(this)) {
        // An unknown key is imported and added to the store as a side effect.
        return ConvertToInfo(MImportKey(key)); } }
    public virtual Key[] GetKeysWithAttribute(KeyAttribute attr) {
      var list = new List<Key>();
      using (new MethodContext(this)) {
        // Each KeyObject is added through its implicit conversion to Key, which calls GetKey.
        foreach (var seo in _keys.Keys.Where(e => e.HasAttribute((int)attr))) { list.Add(seo); } }
      return list.ToArray();
    }
    private KeyInfo ConvertToInfo(KeyObject seo) {
      // Key = seo also uses the implicit conversion to Key.
      return new KeyInfo() {
        Key = seo,
        Labels = seo.Labels.ToArray(),
        IsTrusted = seo.IsTrusted,
        IsPersisted = seo.IsPersisted,
        IsShared = seo.HasAttribute((int) KeyAttribute.ConsortiumShared) };
    }
    protected KeyObject MergeKeyObject(KeyObject seo) {
      // Callers use the object returned by the key collection in place of the argument.
      return _keys.Add(seo);
    }
    protected void DeleteKeyObject(byte[] keyid) {
      // An unknown identifier is ignored; a known key only changes state here and leaves the maps
      // when it reaches KeyDeleted.
      if (_keys.TryGetValue(keyid, out var seo)) { seo.Delete(); } 
    }
    /// <summary>
    /// Derived stores must implement loading of a catalog record.
    /// If the store implements a local cache, this method should merge the
    /// record into an existing instance, not overwrite it.
    /// </summary>
    /// <exception cref="Security.Exceptions.KeyStoreFormatException"></exception>
    protected virtual KeyObject LoadKeyObject(CatalogKeyRecord record) {
      KeyObject key;
      // A record that carries private key data is imported as private even if it also carries
      // public data.
      if (record.PrivateKey != null) { key = OImportKey(new GenericPrivateKey(), record.PrivateKey); }
      else { key = OImportKey(new GenericPublicKey(), record.PublicKey); }
      // A record label that the map assigns to a different key identifier is first taken out of
      // the map, so the record's labels win.
      foreach (var old in record.Labels) { if (_labels.TryGetValue(old, out var prev) && !new ByteArrayComparer().Equals(prev.KeyID, record.KeyID)) {
          Log.Warning("E2158-26: key store label " + old.Quote() + " is already assigned to another key, removing that one.");
          _labels.Remove(old); } }
      // The identifier derived from the imported data must match the one in the record; a mismatch
      // throws, and LoadCatalog counts the record as failed.
      if (!new ByteArrayComparer().Equals(key.KeyID, record.KeyID)) throw new KeyStoreFormatException("E2158-27: key store record key identifier mismatch.");
      key = MergeKeyObject(key);
      // Qualifiers, attributes and labels go through the normal mutators, which need export
      // permission and a state that accepts changes; labels also need the store lock.
      foreach (var qual in record.Qualifiers) { key.AddQualifier(qual); }
      foreach (var attr in record.Attributes) { key.SetAttribute(attr.Kind, attr.Value); }
      foreach (var label in record.Labels) { key.AddLabel(label); }
      key.IsPersisted = true;
      return key; }
    protected abstract KeyObject OImportKey(object what, byte[] rawdata);
    /// <summary>
    /// Merges a key as can be used with other methods. 
    /// Avoids merging a public key into a private key.
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    public KeyObject MImportKey(Key key) {
      if (key == null) throw new ArgumentException("E2958-01: key store key argument required.");
      // A key already known by its ID is returned unchanged, so public data never replaces a
      // stored private key object.
      if (!_keys.TryGetValue(key.ID, out var seo)) { seo = MergeKeyObject(OImportKey(0, key.RawData)); }
      return seo; }
    /// <summary>
    /// This overload imports and merges without first looking the identifier up.
    /// </summary>
    public KeyObject MImportKey(object kind, byte[] rawdata) { return MergeKeyObject(OImportKey(kind, rawdata)); }
    internal void MDiscard(KeyObject seo) {
      _keys.Remove(seo);
      // Every label name of the object is removed from the map.
      foreach (var label in seo.Labels) { _labels.Remove(label); } }
    internal void MCapture(KeyObject seo) {
      _keys.Add(seo);
    }
    private void ValidateLockAcquired() {
      // Monitor.IsEntered tests the current thread, so a lock held by another thread fails this
      // check.
      if (!Monitor.IsEntered(SyncRoot)) throw new InvalidOperationException("E3561-05: key-store lock required.");
    }
    /// <summary>
    /// Locking method.
    /// </summary>
    public bool IsLabelInUse(string label, KeyObject self) {
      ValidateLockAcquired(); //outer method must lock
      // Returns true only when the label belongs to a key with a different identifier, compared by
      // ByteArrayComparer; a free label, or one held by the same key, gives false.
      return _labels.TryGetValue(label, out var prev)
        ? !new ByteArrayComparer().Equals(prev.KeyID, self.KeyID) : false; }
    /// <summary>
    /// Locking method.
    /// </summary>
    public void LabelUpdate(KeyObject seo, string label) {
      ValidateLockAcquired();//outer method must lock
      // Dictionary.Add throws ArgumentException when the label is already in the map.
      _labels.Add(label, seo); }
    /// <summary>
    /// Self-locking method: internal.
    /// </summary>
    public void ImportCatalogRecords(IEnumerable<CatalogKeyRecord> records) {
      using (new MethodContext(this)) {
        // Unlike LoadCatalog, the first failing record ends the import with its exception; the
        // context's Dispose still flushes the updates queued so far.
        foreach (var record in records) { LoadKeyObject(record); }
      }
    }
    protected virtual void OnLabelAssigned() { }
  } 
}
