namespace BRIVOTEC.Network.Abstract
{
    /// <summary>
    /// Interface that is not public, but which is used to determine whether a class wants a message relayed
    /// </summary>
    internal interface ILogicalRouteOptions
    {
        /// <summary>
        /// Determines if a message is 'wanted'
        /// </summary>
        bool WantRelay(Message message);
    }
}
