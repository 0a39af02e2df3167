/*
 * Scopes locked key-store work per thread. The outermost context on a thread enters the store
 * monitor and records itself in a thread-local slot, and later contexts on that thread leave both
 * untouched. Disposing the owning context flushes queued catalog updates and then releases the
 * lock. The helper methods import keys through the store and discard results of the wrong type.
 */
using System;
using System.Diagnostics;
using System.Threading;
using static System.Net.Mime.MediaTypeNames;
using Security.Interfaces.KeyStores;
using Security.Exceptions;
using Common;
using System.Net.Http.Headers;
using Security.Diagnostics;
using System.Reflection;

namespace Security.KeyStores {
  /// <summary>
  /// If nested, only the outermost context locks the key store.
  /// </summary>
  public class MethodContext: IDisposable {
    public static MethodContext Current { get { return _current.Value; } }
    private static ThreadLocal<MethodContext> _current = new ThreadLocal<MethodContext>();
    KeyStore _store;
    bool _entered;
    public MethodContext(KeyStore store) {
      _store = store;
      // The check does not compare stores; any outer context on this thread skips locking here.
      if (_current.Value != null) return;
      Monitor.Enter(_store.SyncRoot);
      _entered = true;
      _current.Value = this;
      if (ClassTrace.IsTraceEnabled(typeof(KeyStoreMethodContextTraceFlag))) {
        var method = new StackTrace(false).GetFrame(1).GetMethod();
        var context = method.DeclaringType.Name + "." + method.Name;
        Log.Debug("{0}\n{1}", new string('_', 80), context);
      }
    }
    public void Dispose() {
      if (_entered) {
        _entered = false;
        try {
          // Runs inside try so the lock and the slot are released even if writing to the catalog
          // fails.
          _store.ConcludeMethod();
        } finally {
          Monitor.Exit(_store.SyncRoot);
          _current.Value = null;
        }
      }
    }
    public void TranslateKey<T>(Key key, out T result) where T: KeyObject {
      var seo = _store.MImportKey(key);
      // A result of another type is removed from the store maps, whether it was found or newly
      // imported, and null is returned.
      if (seo is T tresult) { result = tresult; return; }
      else { 
      _store.MDiscard(seo);
      result = default(T); }
    }
    public void ImportKey<T>(byte[] rawdata, out T result) where T : KeyObject {
      var seo = _store.MImportKey(default, rawdata);
      if (seo is T tresult) { result = tresult; return; }
      else { 
        _store.MDiscard(seo);
        result = default(T); }
    }
  }
}
