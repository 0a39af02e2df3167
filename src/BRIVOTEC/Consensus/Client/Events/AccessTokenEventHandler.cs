/*
 * Declares the callback signature used for the client node's token event.
 */
namespace BRIVOTEC.Consensus.Client.Events;

public delegate void AccessTokenEventHandler(object sender, AccessTokenEventArgs args);
