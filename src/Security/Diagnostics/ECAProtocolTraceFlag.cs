namespace Security.Diagnostics
{
    /// <summary>
    ///   Marks class for trace of ECAP protocol.
    /// </summary>
    public class ECAProtocolTraceFlag
    {
    }

    /// <summary>
    ///   Marks class for IO trace of ECAP protocol.
    /// </summary>
    /// <remarks>
    /// This enables IO log for <see cref="ECAProtocolTraceFlag"/>.
    /// </remarks>
    public class ECAProtocolIOTraceFlag : ECAProtocolTraceFlag
    {
    }

    /// <summary>
    ///   Marks class for verbose trace of ECAP protocol.
    /// </summary>
    /// <remarks>
    /// This enables verbose log for <see cref="ECAProtocolTraceFlag"/>.
    /// </remarks>
    public class ECAProtocolVerboseTraceFlag : ECAProtocolTraceFlag
    {
    }
}
