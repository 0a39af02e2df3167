namespace Communication.Diagnostics
{
    /// <summary>
    /// When set, the web request factory refuses every request.
    /// </summary>
    public class WebRequestFactoryDisableFlag
    {
    }

    /// <summary>
    /// When set, the web request factory does not translate host names through the hosts-file
    /// emulator.
    /// </summary>
    public class DisableHostFileEmulatorTraceFlag
    {
    }
}
