namespace Platform.Services.Diagnostics
{
    /// <summary>
    /// Marker type: switches on the trace of the service installer's steps.
    /// </summary>
    public class ServiceInstallerVerboseTraceFlag
    {
    }
}
