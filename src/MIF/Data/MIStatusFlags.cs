/*
 * Status bits where MonitorRequest combines Request and Monitor: 1 | 4 = 5.
 */
namespace MIF.Data
{
    public enum MIStatusFlags
    {
        Request = 1,
        Provider = 2,
        Monitor = 4,
        MonitorRequest = Request | Monitor
    }
}
