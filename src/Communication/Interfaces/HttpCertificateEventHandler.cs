/*
 * Event handler signature for HTTP certificate events with sender and arguments.
 */
namespace Communication.Interfaces
{
    public delegate void HttpCertificateEventHandler(object sender, HttpCertificateEventArgs e);
}
