namespace Platform.Services.Data
{
    /// <summary>
    /// State of a service as the service manager reports it.
    /// </summary>
    public class ServiceStatus
    {
        public bool IsInstalled { get; set; }
        public bool IsRunning { get; set; }
    }
}
