/*
 * Start and stop controls for a server service.
 */
namespace Communication.Interfaces
{
    public interface IServerServiceControl
    {
        void Start();
        void Stop();
    }
}
