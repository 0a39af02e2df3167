namespace SQL2DB.BlockDevices
{
    /// <summary>
    /// Container state in which the container file is open.
    /// </summary>
    internal interface IContainerOpen
    {
    }

    /// <summary>
    /// Container state from which a consolidation may start.
    /// </summary>
    internal interface ICanConsolidate
    {
    }

    /// <summary>
    /// Container state in which protection may be added.
    /// </summary>
    internal interface ICanProtect
    {
    }
}
