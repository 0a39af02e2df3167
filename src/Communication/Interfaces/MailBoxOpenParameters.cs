/*
 * A mailbox open request: a catalog, a requested name and a credential, the first and last
 * untyped.
 */
using Common;

namespace Communication.Interfaces
{
    public class MailBoxOpenParameters
    {
        public object Catalog;

        public string RequestedName;

        public object Credential;
    }
}
