namespace BRIVOTEC.Consensus.Client.Events
{
    /// <summary>
    /// Provides a callback a system may use to perform background work for service account registration methods
    /// for a server
    /// </summary>
    public delegate void ContingentTicketEventHandler(object sender, ContingentTicketEventArgs e);
}
