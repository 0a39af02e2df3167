/*
 * Abstract network message that adds an access token byte array every derived consensus and quota
 * message carries.
 */
using System.Security.Cryptography;
using BRIVOTEC.Consensus.Data;

namespace BRIVOTEC.Consensus.Messages.Abstract;

public abstract class ContingentMessage : BRIVOTEC.Network.Message
{
    public byte[] AccessToken;

    protected ContingentMessage() : base()
    { }
}
