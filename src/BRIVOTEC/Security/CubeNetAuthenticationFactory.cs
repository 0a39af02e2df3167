/*
 * Chooses and wires the authentication protocol for a CUBE.NET session. CreateSession maps a
 * protocol id to a factory delegate, and the returned CubeNetAuthenticationSession uses that
 * delegate to build its protocol instance. CreateConnectorSession builds the P5191 wrapper
 * directly, without a session object.
 */
namespace BRIVOTEC.Security;

using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.P4759;
using Common;
using System;

public static class CubeNetAuthenticationFactory
{
    public static IAuthenticationSession CreateSession(IAuthenticationManager authmgr, NetworkAddress address, bool isresponder, string protocolid, NetworkAddress? destination)
    {
        // A null protocol id falls back to P5191.
        protocolid = protocolid ?? "P5191";
        // A responder acts for the destination address, so a responder call needs a non-null
        // destination. An initiator acts for the local address.
        NetworkAddress owneraddress = isresponder ? destination! : address;
        Func<IAuthenticationProtocolHost, IAuthenticationProtocol> createsession;
        switch (protocolid)
        {
            case "P4759":
                if (isresponder)
                {
                    createsession = s => new P4759AuthServer(s, null);
                }
                else
                {
                    createsession = s => new P4759AuthClient(s, null, null);
                }
                break;
            case "P5191":
                // The certificate for the owner address is created when the session is set up,
                // before any protocol instance exists.
                NetworkAddressManager.CreateCertificate(owneraddress, false);
                createsession = s => new P5191CubeNetWrapper(authmgr, isresponder, owneraddress, "S5191-02");
                break;
            default: throw new NotSupportedException($"E5190-15: CUBE.NET authentication protocol {protocolid.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.");
        }
        return new CubeNetAuthenticationSession(authmgr, isresponder, createsession, address, destination);
    }
    /// <summary>
    /// Builds the P5191 wrapper for origin right away, tagged "S5191-01" rather than the "S5191-02"
    /// used by CreateSession, and skips the certificate step.
    /// </summary>
    public static IAuthenticationProtocol CreateConnectorSession(IAuthenticationManager authmgr, NetworkAddress origin, bool isresponder, string protocolid)
    {
        return new P5191CubeNetWrapper(authmgr, isresponder, origin, "S5191-01");
    }
}
