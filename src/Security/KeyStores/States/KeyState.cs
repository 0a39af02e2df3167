using System;
using Security.Interfaces.KeyStores;

namespace Security.KeyStores.States
{
    /// <summary>
    /// Key initial after process start
    /// </summary>
    public class KeyInitialState : KeyPersistState
    {
    }

    /// <summary>
    /// [Deprecated]
    /// Key loading init
    /// </summary>
    public class KeyLoadingState : KeyPersistState, IKeyStateLoading
    {
    }

#pragma warning disable 659

    /// <summary>
    /// Selectable key state
    /// </summary>
    public abstract class KeyAvailableState : KeyPersistState
    {
    }

    /// <summary>
    /// Key is available, not persisted in the catalog
    /// </summary>
    public class KeyNotPersisted : KeyAvailableState
    {
    }

    /// <summary>
    /// Key is available, queued to be persisted in the catalog
    /// </summary>
    public sealed class KeyInsertIntoCatalog : KeyPersisted, IKeyStateQueueToCatalog
    {
    }

    /// <summary>
    /// Key is available, persisted in the catalog
    /// </summary>
    public class KeyPersisted : KeyAvailableState
    {
    }

    /// <summary>
    /// Key is available, not persisted in the catalog
    /// </summary>
    public sealed class KeyTemporary : KeyAvailableState
    {
    }

#pragma warning restore 659

    /// <summary>
    /// Key is available, queued to be deleted from the catalog
    /// </summary>
    [Obsolete]
    public sealed class KeyDeleteFromCatalog : KeyPersistState, IKeyStateQueueToCatalog
    {
    }

    /// <summary>
    /// Final key state
    /// </summary>
    public sealed class KeyDeleted : KeyPersistState
    {
    }
}
