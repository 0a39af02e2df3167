/*
 * Status record that holds only the name of the monitor's implementation type.
 */
namespace DRATAVEL.MIF.Data
{
    public class PerformanceMonitorMI
    {
        public string Implementation;
    }
}
