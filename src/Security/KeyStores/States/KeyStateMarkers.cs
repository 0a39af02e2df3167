namespace Security.KeyStores.States
{
    /// <summary>
    /// Key is being loaded from the catalog; changes are not captured.
    /// </summary>
    public interface IKeyStateLoading
    {
    }

    /// <summary>
    /// Key change is queued for the catalog.
    /// </summary>
    public interface IKeyStateQueueToCatalog
    {
    }
}
