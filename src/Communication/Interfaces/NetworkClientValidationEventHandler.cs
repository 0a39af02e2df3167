/*
 * Event handler signature used to validate a connecting network client.
 */
namespace Communication.Interfaces
{
    public delegate void NetworkClientValidationEventHandler(object sender, NetworkClientValidationEventArgs args);
}
