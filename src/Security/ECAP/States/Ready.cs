namespace Security.ECAP.States
{
    /// <summary>
    /// Protocol is ready for external output.
    /// </summary>
    abstract class Ready : ProtocolState
    {
    }
}
