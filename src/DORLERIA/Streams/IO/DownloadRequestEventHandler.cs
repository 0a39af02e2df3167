/*
 * Defines the handler signature for download request events, which takes a sender and
 * DownloadRequestEventArgs.
 */
namespace DORLERIA.Streams.IO
{
    public delegate void DownloadRequestEventHandler(object sender, DownloadRequestEventArgs args);
}
