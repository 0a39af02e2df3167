namespace Security.ECAP.States
{
    /// <summary>
    /// Protocol waits for the input from the peer.
    /// </summary>
    abstract class Pending : ProtocolState
    {
    }
}
