/*
 * Opens a requested name, returning a string and a byte array through an out parameter.
 */
using System.Security.Cryptography.X509Certificates;

namespace Security.Interfaces.Principals
{
    public interface IRemotePrincipalHost
    {
        string Open(string requestedname, out byte[] certdata);
    }
}
