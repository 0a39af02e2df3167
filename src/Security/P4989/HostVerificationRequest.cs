/*
 * Plain data holder for a host verification request: action, client nonce, service URL.
 */
using System;

namespace Security.P4989
{
	public class HostVerificationRequest
	{
		public string Action;
		public string ClientNonce;
		public string ServiceURL;
	}
}
