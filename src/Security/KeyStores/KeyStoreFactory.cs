/*
 * Builds a ready key store from KeyStoreParameters. It instantiates the configured storage and
 * store types, then assigns remote location, label and protection where the store supports them.
 * Next it opens the storage's catalog, optionally protects the catalog stream, and hands the
 * catalog to the store, which loads it. If any step after the store is created throws, the store
 * is disposed; ownership passes to the caller only on success.
 */
using System;
using System.IO;
using Common;
using Security.Interfaces.KeyStores;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.Catalogs;
using Security.Diagnostics;

namespace Security.KeyStores {
  public class KeyStoreFactory {
    static void Trace(bool condition, LogSeverity severity, string message, params object[] data) {
      if (condition) { Log.Create(severity).WithHeader("[{0,-30}] {1}", "KeyStoreFactory", message).WithData(data).Submit(); } }
    public IKeyStore CreateKeyStore(KeyStoreParameters ksp) {
      //  implementation must encapsulate catalog knowledge
      var config = ksp.Configuration;
      // Storage is resolved first, so a path without configured storage fails before any store is
      // created.
      var storage = ValidateStorage(config, ksp.Path);
      IKeyStore store = null;
      try {
        // The configured type needs a public parameterless constructor.
        store = ValidateStore(config);
        if (store is IKeyStoreInitializeRemoteLocation rinit) rinit.SetRemoteLocation(ksp.RemoteLocation);
        // The store's SetLabel rejects a null or malformed label.
        store.SetLabel(ksp.Label);
        var pfact = ksp.ProtectionFactory;
        if (pfact != null) { 
          if (store is IKeyStoreInitializeProtection ppinit) {
            // Fixed identifier bytes passed to the protection factory when the protocol protection
            // is created.
            var ident = "quasadex:protection:UBMUOMZH2XOQNCX24EIN3LMEHHIEDTTP".ToUTF8();
            var pp = pfact.CreateProtocolProtection(ident, null);
            ppinit.SetProtection(pp);
          } else throw new KeyStoreConfigurationException("E2173-09: key store does not support " + "IKeyStoreInitializeProtection".SQLIDQuote() + "."); }
        if (storage != null) {
          var catalog = storage.OpenCatalog(new CatalogOpenParameters(ksp));
          // Outer stream protection needs three things together: a catalog that supports it, a
          // protection factory and EnableOuterProtection.
          if (catalog is ICatalogProtection cprotect && pfact != null && ksp.EnableOuterProtection) {
            var ccode = "quasadex:protection:P2GRZMK66ULZW5SYBO4KVPX54NXKSURU".ToUTF8();
            var spp = pfact.CreateStreamProtection(ccode, null);
            cprotect.SetProtection(spp, null); }
          // UseCatalog loads every catalog record, so loading errors surface here.
          store.GetService<IKeyStoreInitializeCatalog>().UseCatalog(catalog);
          if (ClassTrace.IsTraceEnabled(typeof(KeyStoreTraceFlag)))
            Log.CreateDebug().WithHeader("[KeyStoreFactory] created keystore [{0}] with catalog [{1}] => {2}.", store.GetType().Name, catalog.GetType().Name, store).Submit();
        }
        else throw new NotImplementedException("E3318-04: security storage required.");
        var result = store;
        // Clearing the local hands the store to the caller; the finally block therefore disposes
        // it only when an earlier step threw.
        store = null;
        return result;
      }  finally { 
          if (store != null) store.Dispose(); } }
    private IKeyStore ValidateStore(KeyStoreConfiguration configuration) {
      if (Activator.CreateInstance(configuration.Implementation) is IKeyStore store) {
        return store; }
      throw new KeyStoreConfigurationException("E2060-12: type [" + configuration.Implementation.FullName + "] does not support [IKeyStore] interface.");
    }
    private ISecurityStorage ValidateStorage(KeyStoreConfiguration configuration, string? path) {
      if (null != configuration.Storage) {
        // The explicit cast throws InvalidCastException when the type is not an ISecurityStorage.
        return (ISecurityStorage)Activator.CreateInstance(configuration.Storage);
      }
      if (path != null) throw new KeyStoreConfigurationException("E2173-08: path was specified but no storage is configured.");
      return null;
    }
  } 
}
