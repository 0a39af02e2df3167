/*
 * Plain data holder that pairs a transfer code with a location and an expiry time.
 */
using System;

namespace DORLERIA.Security.Data
{
    public class SecurityTransferToken
    {
        public DateTime Expires;         // expires

        public string Location;          // location

        public string TransferCode;     // transfer code
    }
}
