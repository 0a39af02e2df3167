/*
 * Records one subject node and the issuers reporting on it. A report can be built empty, from a
 * FailureMessage, or from explicit addresses.
 */
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Network;
using System.Collections.Generic;
using System.Linq;

namespace BRIVOTEC.Consensus.Data
{
    public class Report
	{
		public NetworkAddress Subject;
		public NetworkAddress[] Issuers;

		public Report()
        {}

		public Report(FailureMessage message)
		{
			// The message's recipient becomes the only issuer and its sender becomes the subject.
			Issuers = new NetworkAddress[] { message.Recipient };
			Subject = message.Sender;
		}

		public Report(NetworkAddress subject, IEnumerable<NetworkAddress> issuers)
		{
			Subject = subject;
			Issuers = issuers.ToArray();
		}
	}
}
