/*
 * A mailbox lookup request that holds only an untyped credential.
 */
using Common;
using Communication.Server.DIGID;

namespace Communication.Interfaces
{
    public class MailBoxLookupParameters
    {
        public object Credential;
    }
}
