namespace Security.ECAP.States
{
    /// <summary>
    /// Protocol waits for input from external resource.
    /// </summary>
    abstract class Interactive : ProtocolState
    {
    }
}
