/*
 * Event handler signature carrying a sender and trace stream event arguments.
 */
namespace Common.Logging
{
    public delegate void TraceStreamEventHandler(object sender, TraceStreamEventArgs e);
}
