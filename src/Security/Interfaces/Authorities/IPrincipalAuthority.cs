using Security.Interfaces;
using Security.Interfaces.Authentication;
using Security.Interfaces.Certificates;

namespace Security.Interfaces.Authorities {
    /// <summary>
    /// The principal authority is constructed passively. A system authority
    /// is exposed to provide security service transactions, which are finalized
    /// with authority (USB INLOC SEC_AC), and assessed by a remote
    /// context.
    /// 
    /// Things get really messy in the anonymous case, because we permit
    /// "Guest" anonymous too. This then is looked up under the ldap cache
    /// with "guest", "guest".
    /// </summary>

	public interface IPrincipalAuthority {
		/// <summary>
		/// Returns the validated form of the name.
		/// </summary>
		string		     ValidateSubscriberName(
				ISecurityProtocolTerminal context, 
				string name);
		/// <summary>
		/// When activation is required, SendActivationCode and ValidateActivationCode follow.
		/// </summary>
		bool		     IsActivationRequired(
				ISecurityProtocolTerminal context, 
				string name);
		object	       SendActivationCode(
				ISecurityProtocolTerminal context, 
				string name);
		
		bool	         ValidateActivationCode(
				ISecurityProtocolTerminal context, 
				string ac);
		
		string         QueryActivationCode(
				ISecurityProtocolTerminal context);				                

        /// <summary>
        /// s is returned for the subscriber to complete the certificate.
        /// </summary>
        ICertificate Issue(
				ISecurityProtocolTerminal context, 
				string name, Key alpha, out byte[] s);

		/// <summary>
		/// Takes the encoded certificate bytes.
		/// </summary>
		void	Publish(
				ISecurityProtocolTerminal context,
				byte[] certdata);
	};
}
