/*
 * Produces a contingent access ticket from raw ticket bytes, the protocol host, and the host and
 * client X.509 certificates.
 */
using System.Security.Cryptography.X509Certificates;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;


namespace BRIVOTEC.Security
{
	public interface IContingentTicketProvider
	{
		IContingentAccessTicket AcquireTicket(byte[] accessTicket, IAuthenticationProtocolHost host, X509Certificate2 hostcert, X509Certificate2 clientcert);
	}
}
