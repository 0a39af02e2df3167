using System;

namespace Communication.Client.DNS
{
    /// <summary>
    /// Provides DNS record targets with port to be used for service SRV lookup operations.
    /// An SRV record can reference several servers, each with a potentially different set of IP address records
    /// </summary>
    public class DnsServiceRecord
    {
        /// <summary>
        /// Filled from an SRV answer; lower priority is preferred and weight orders servers of
        /// equal priority.
        /// </summary>
        public Int32 Priority;
        public Int32 Weight;
        public Int32 Port;
        public String Target;
    }
}
