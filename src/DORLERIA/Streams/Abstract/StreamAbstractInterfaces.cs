/*
 * Declares I/O dispatch and local stream storage contracts. A dispatcher is handed a task through
 * both Start and Complete. The task carries WasDispatched and CIO as settable state and reports
 * its end through SetComplete, which takes an Exception.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace DORLERIA.Streams.Abstract
{
    public interface IIoDispatcher
    {
        void Start(IIoDispatcherTask write);
        void Complete(IIoDispatcherTask write);
    }

    public interface IIoDispatcherTask
    {
        bool WasDispatched { get; set; }
        bool IsIO { get; }
        DORLERIA.Streams.IO.IoContext CIO { get; set; }

        void Begin();
        void SetComplete(Exception error);
    }

    /// <summary>
    /// Adds a physical location to IStreamRepository, along with installing a file or stream,
    /// reading a file by stream key, getting a temporary file name and an async Delete that returns
    /// a bool.
    /// </summary>
    public interface ILocalStreamRepository : IStreamRepository, IRepository
    {
        string PhysicalLocation { get; }

        DORLERIA.Streams.Data.CacheInstallResult InstallFile(byte[] streamkey, string filename);
        Task<DORLERIA.Streams.Data.CacheInstallResult> InstallFileAsync(byte[] streamkey, string filename);
        Task<DORLERIA.Streams.Data.CacheInstallResult> InstallStreamAsync(Stream source);
        Stream ReadFile(byte[] streamkey);
        string GetTemporaryFile();
        Task<bool> Delete(byte[] streamkey);
    }
}
