/*
 * Holds one key governed by a KeyStore, together with its labels, qualifiers and numbered byte
 * attributes, and tracks its persistence through a KeyPersistState object. The label, qualifier,
 * attribute and trust mutators first call ValidateCanPersist and then SetModified, which moves an
 * available key into KeyInsertIntoCatalog. SetPersistState reports each transition to the owning
 * store: it queues a catalog update, adds the object to the store's key collection, or discards it
 * on KeyDeleted. Steps that reach the store need the store lock, which is normally taken by a
 * MethodContext. After writing, the store calls CatalogCompleted, which turns a pending insert
 * into KeyPersisted and a pending delete into KeyDeleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;
using Security.Diagnostics;
using Security.Exceptions;
using Security.Interfaces.Catalogs;
using Security.Interfaces.KeyStores;
using Security.KeyStores.States;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Security.KeyStores {
  /// <summary>
  /// Represents a key governed by a key-store. Provides access to the key itself and object related attributes.
  /// </summary>
  public abstract class KeyObject {
    /// <summary>
    /// AddLabel keeps this set sorted and mirrors each entry in the store's label map, which is
    /// what keeps a label unique across keys.
    /// </summary>
    protected readonly SortedSet<string> _labels;
    /// <summary>
    /// The "trustedkey" and "trustedroot" entries drive IsTrusted; any other string is carried
    /// along unchanged.
    /// </summary>
    protected readonly SortedSet<string> _qualifiers;
    /// <summary>
    /// SetAttribute never stores an empty array, so the presence of an entry means it has a
    /// non-empty value.
    /// </summary>
    protected readonly SortedList<int, byte[]> _attributes;
    /// <summary>
    /// Starts as Undetermined; SetExportAllowed fixes it, and NotAllowed makes ValidateCanPersist
    /// reject every change.
    /// </summary>
    private KeyExportPermission _export;
    private KeyPersistState _persist;
    private byte[] _keyid;
    protected KeyStore Store { get; }
    public abstract bool HasPrivate { get;}
    public byte[] KeyID {
      get {
        return _keyid;
      }
      protected set {
        // The identifier can be set only once; a second assignment throws even when the value is
        // the same.
        if (_keyid != null) { throw new InvalidOperationException("E3318-12: key identifier was already set."); }
        // The first assignment from the initial state also passes the key through SetPersistState
        // into KeyNotPersisted; in a loading state the value is stored with no transition.
        if (_persist is KeyInitialState) { _keyid = value; SetPersistState(new KeyNotPersisted()); return; }
        if (_persist is IKeyStateLoading) { _keyid = value; return; }
        throw new InvalidOperationException("E3318-13: key-identifier could not be assigned in state [" + _persist?.ToString() + "]."); }
    }
    public bool IsPersisted {
      get {
        return _persist is KeyPersisted;
      }
      set {
        // The assignment is ignored while loading or when the value is unchanged. True needs
        // export permission and moves to KeyInsertIntoCatalog; false moves to KeyDeleteFromCatalog
        // without the permission check.
        if (PersistState is IKeyStateLoading == false && IsPersisted != value) {
          if (value) { ValidateCanPersist(); SetPersistState(new KeyInsertIntoCatalog()); }
          else { SetPersistState(new KeyDeleteFromCatalog()); } } } }
    public bool IsTemporary {
      get {
        return _persist is KeyTemporary;
      }
      set {
        // The assigned value is not read: any assignment made in KeyNotPersisted makes the key
        // temporary, and any assignment made in another state throws.
        if (_persist is KeyNotPersisted) { SetPersistState(new KeyTemporary()); return; }
        throw new InvalidOperationException("key is cannot be temporary."); } }
    public bool IsTrusted {
      get {
        // Either qualifier counts, but the setter only adds or removes "trustedkey", so a key that
        // carries "trustedroot" still reports true after IsTrusted = false.
        return _qualifiers.Contains("trustedkey") || _qualifiers.Contains("trustedroot");
      }
      set {
        // Changing trust needs export permission, and the key is marked modified only when the
        // qualifier set really changes.
        ValidateCanPersist();
        if (value) { if (_qualifiers.Add("trustedkey")) { SetModified(); } }
        else { if (_qualifiers.Remove("trustedkey")) { SetModified(); } } }
    }
    internal KeyExportPermission ExportPermission => _export;
    public KeyPersistState PersistState {
      get {
        return _persist;
      }
    }
    public abstract Key GetKey();
    public IEnumerable<string> Labels {
      get {
        return _labels;
      } }
    public IEnumerable<string> Qualifiers {
      get {
        return _qualifiers;
      } }
    /// <summary>
    /// The store must be non-null. The initial state is assigned directly, so the store is not
    /// notified until KeyID is set.
    /// </summary>
    public KeyObject(KeyStore store) {
      Store = store ?? throw new ArgumentNullException();
      _persist = new KeyInitialState();
      _labels = new SortedSet<string>();
      _qualifiers = new SortedSet<string>();
      _attributes = new SortedList<int, byte[]>();
      _export = KeyExportPermission.Undetermined; }
    /// <summary>
    /// Calls to this method are compiled away unless the VERBOSE symbol is defined.
    /// </summary>
    [Conditional("VERBOSE")] protected void Trace(string message) {
      Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit(); }
    public override string ToString() {
      StringBuilder sb = new StringBuilder();
      sb.Append(GetType().Name);
      sb.Append("(");
      // A key without an identifier appends nothing here, which gives "TypeName(
      // KeyInitialState)"; a persisted key with a private part gives "TypeName(<id> $ P
      // KeyPersisted)".
      sb.Append(KeyID?.ToBase32());
      if (HasPrivate) sb.Append(" $");
      if (IsPersisted) sb.Append(" P");
      if (IsTemporary) sb.Append(" T");
      sb.Append(" ");
      sb.Append(PersistState);
      sb.Append(")");
      return sb.ToString();
    }
    /// <summary>
    /// The key is exported in private form when it has a private part and in public form otherwise;
    /// labels, qualifiers and attributes come out in sorted order.
    /// </summary>
    public CatalogKeyRecord GetRecord() {
      CatalogKeyRecord rec = new CatalogKeyRecord();
      rec.KeyID = KeyID;
      if (HasPrivate) rec.PrivateKey = ExportPrivate();
      else rec.PublicKey = ExportPublic();
      rec.Labels = _labels.ToArray();
      rec.Qualifiers = _qualifiers.ToArray();
      rec.Attributes = _attributes.Select(e => new CatalogAttribute() { Kind = e.Key, Value = e.Value }).ToArray();
      return rec; }
    /// <summary>
    /// Both conversions dereference the argument, so converting a null KeyObject throws
    /// NullReferenceException.
    /// </summary>
    public static implicit operator Key(KeyObject seo) { return seo.GetKey(); }
    public static implicit operator CatalogKeyRecord(KeyObject seo) { return seo.GetRecord(); }
    protected virtual void ValidateCanPersist() {
      // Only an explicit NotAllowed blocks a change; Undetermined passes.
      if (_export == KeyExportPermission.NotAllowed) { throw new Exception("E2629-15: key export not allowed."); } }
    protected void ValidateKeyLabel(ref string label) {
      // The ref parameter hands the trimmed, Unicode-normalized form back to the caller: " web "
      // becomes "web", while "a<b" or "x;y" throws KeyStoreLabelException.
      label = label.Trim();
      label = label.Normalize();
      if (new Regex(";|<|>").IsMatch(label)) { throw new KeyStoreLabelException("E2360-04: key store label was not accepted."); } }
    protected void SetPersistState(KeyPersistState snew) {
      _ = _persist;
      _persist = snew;
      // Queuing needs the store lock, so a transition into a queue state must run inside a
      // MethodContext; loading states skip the store entirely.
      if (_persist is IKeyStateQueueToCatalog) Store.QueueCatalogUpdate(this);
      else if (_persist is IKeyStateLoading == false) { if (snew is KeyDeleted) Store.MDiscard(this); else Store.MCapture(this); } }
    public virtual bool HasLabel(string label) {
      return _labels.Contains(label); }
    public virtual void AddLabel(string label) {
      ValidateCanPersist();
      ValidateKeyLabel(ref label);
      // IsLabelInUse and LabelUpdate both require the caller to hold the store lock. The test
      // compares key identifiers, so a label already held by this same key passes.
      if (Store.IsLabelInUse(label, this)) {
        throw new KeyStoreDuplicateLabelException("E2360-05: key label is already used."); }
      // Only a label that is new to this key is registered in the store map and marks the key
      // modified.
      if (_labels.Add(label)) {
        Store.LabelUpdate(this, label); SetModified(); } }
    public void AddQualifier(string qualifier) {
      ValidateCanPersist();
      if (_qualifiers.Add(qualifier)) { SetModified(); } }
    public bool RemoveQualifier(string qualifier) {
      ValidateCanPersist();
      // Like AddQualifier, removal marks the key modified, so it is queued for saving.
      if (_qualifiers.Remove(qualifier)) { SetModified(); return true; }
      return false; }
    public byte[] GetAttribute(int id) {
      // An absent kind leaves got null, so the method returns null.
      _attributes.TryGetValue(id, out var got);
      return got; }
    public void SetAttribute(int id, byte[] value) {
      ValidateCanPersist();
      // A null value is treated as empty, and an empty value removes the attribute instead of
      // storing it.
      value = value ?? new byte[0];
      // Writing a value that is byte-for-byte equal returns early, so the key is not marked
      // modified.
      if (_attributes.TryGetValue(id, out var prev) && new ByteArrayComparer().Equals(value, prev)) { return; }
      if (value.Length != 0) { _attributes[id] = value; }
      else _attributes.Remove(id);
      SetModified(); }
    public bool HasAttribute(int attr) {
      return _attributes.ContainsKey(attr); }
    /// <summary>
    /// Sets export to true in private key import (only), set once.
    /// </summary>
    /// <exception cref="KeyStorePermissionException"></exception>
    protected internal void SetExportAllowed(KeyExportPermission allowexport) {
      // The first call fixes the permission. Repeating the same value is accepted and a different
      // value throws; a first call with Undetermined leaves the permission open.
      if (_export == KeyExportPermission.Undetermined) { _export = allowexport; return; }
      if (_export != allowexport) throw new KeyStorePermissionException("key export permission change denied."); }
    /// <summary>
    /// Exclusively called from key store at a time when this instance is not accessed by the public.
    /// </summary>
    internal void CatalogCompleted() {
      // In any other state nothing changes.
      if (_persist is KeyInsertIntoCatalog) SetPersistState(new KeyPersisted());
      else if (_persist is KeyDeleteFromCatalog) SetPersistState(new KeyDeleted()); }
    protected abstract byte[] ExportPublic();
    protected abstract byte[] ExportPrivate();
    public void Delete() {
      // ValidateCanPersist is skipped, so a key can be deleted whatever its export permission.
      SetPersistState(new KeyDeleteFromCatalog()); }
    private void SetModified() {
      // A key in a KeyAvailableState is queued for insertion again on every change. While loading,
      // changes are kept without a transition, and any other state throws.
      if (PersistState is KeyAvailableState) { SetPersistState(new KeyInsertIntoCatalog()); }
      else if (PersistState is IKeyStateLoading == false) throw new InvalidOperationException("E3315-07: security [KeyObject] cannot be modified in state [" + PersistState.GetType().Name + "]."); }
    public abstract void Merge(KeyObject oseo);
  }
}
