/*
 * A single untyped request-and-response exchange through Transact.
 */
namespace Security.Interfaces {
    public interface IRemotePrincipalTerminal {
        object Transact(object request);
    }
}
