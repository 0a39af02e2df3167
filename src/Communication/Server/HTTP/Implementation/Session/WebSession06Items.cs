/*
 * Keeps the session's named items in an in-memory dictionary guarded by a lock, backed by the
 * manager's session storage. A write updates the dictionary, and only when something actually
 * changed does it persist the item and queue a persist event. A read falls back to storage on a
 * miss and caches the result, including the fact that nothing was found. Bulk removal deletes
 * matching items from memory and, for serializable ones, from storage.
 */
using Common;
using Communication.Interfaces;

namespace Communication.Server.HTTP.Implementation.Session;

public abstract class WebSession06Items : WebSession05Principal
{
    private readonly Dictionary<string, object> _items = [];
    private readonly object _itemlock = new object();

    protected WebSession06Items(IWebSessionManager manager):
        base(manager)
    {
    }

    private bool ShowItems
    {
        get
        {
            return ClassTrace.IsTraceEnabled(typeof(WebSessionItemTraceFlag));
        }
    }

    protected override void OnItemChanged(string key, object? value)
    {
        base.OnItemChanged(key, value);

        this.Manager.PersistItem(this.Session, key, value);
        this.QueueEvent(new PersistSessionEvent());
    }

    public sealed override void SetItem(string key, object? value)
    {
        var changed = false;

        ValidateEventProcessing(false);

        lock (_itemlock)
        {
            if (value != null)
            {
                if (_items.TryGetValue(key, out var v))
                {
                    // This is a reference comparison on object. Storing a different instance with
                    // equal contents, such as a second boxed 5, still counts as a change and is
                    // persisted.
                    if (v != value)
                    {
                        _items[key] = value;
                        changed = true;
                    }
                }
                else
                {
                    _items.Add(key, value);
                    changed = true;
                }
            }
            else
            {
                // A null value deletes the key; the write counts as a change only if the key
                // existed.
                changed = _items.Remove(key);
            }
        }
        if (changed)
        {
            if (ShowItems)
            {
                if (value is { })
                {
                    Log.Debug("[{0,-30}] item+ [{1,-40}] ===== [{2}].", this, key.Quote(), value);
                }
                else
                {
                    Log.Debug("[{0,-30}] item- [{1,-40}] cleared.", this, key.Quote());
                }
            }
            OnItemChanged(key, value);
        }
    }

    public override object? GetItem(string key)
    {
        object? value = null;
        if (IsProcessing)
        {
            throw new InvalidOperationException("E2195-08: cannot access session items while processing an event.");
        }

        bool have;
        lock (_itemlock)
        {
            have = _items.TryGetValue(key, out value);
        }
        // A placeholder records an earlier miss. While it is fresh the read returns null without
        // touching storage; once expired, the key is loaded again.
        if (have && value is UnmatchedItemPlaceholder pp)
        {
            if (pp.IsExpired)
            {
                have = false;
            }
            value = null;
        }

        if (!have)
        {
            // Storage is read outside the lock, so two concurrent readers may both load the key,
            // and the later write to the dictionary wins.
            value = LoadItem(key);
            lock (_itemlock)
            {
                if (value is { })
                {
                    if (ClassTrace.IsTraceEnabled(typeof(WebSessionTraceFlag)))
                    {
                        Trace("item " + key.Quote() + " loaded from session storage.");
                    }
                    _items[key] = value;
                }
                else
                {
                    // Caches the miss so repeated reads of an absent key skip storage until the
                    // placeholder expires.
                    _items[key] = new UnmatchedItemPlaceholder();
                }
            }
        }

        return value;
    }

    // remove all items that match the selector
    protected override void RemoveItems(Func<object, bool> selector)
    {
        IEnumerable<KeyValuePair<string, object>> remove;
        lock (_itemlock)
        {
            remove = _items.ToList();
        }

        // The selector runs outside the lock on a snapshot. The filtered sequence is lazy, so each
        // of the two loops below evaluates it again.
        remove = remove.Where(p => selector(p.Value));
        
        lock (_itemlock)
        {
            foreach (var key in remove.Select(p => p.Key))
            {
                _items.Remove(key);
            }
        }
        foreach (var pair in remove)
        {
            // Only serializable items are deleted from storage; other items only leave memory.
            if (pair.Value is IWebSessionSerializable)
            {
                PersistItem(pair.Key, null);
            }
        }
    }
}
