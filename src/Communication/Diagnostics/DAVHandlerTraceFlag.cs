namespace Communication.Diagnostics
{
    /// <summary>
    /// Marker type for WebDAV handler tracing.
    /// </summary>
    public class DAVHandlerTraceFlag
    {
    }
}
