using BRIVOTEC.Consensus.Data.Persistent;

namespace BRIVOTEC.Contingent
{
	/// <summary>
	/// Transports the state of a contingent guard, which is represented by a
	/// contingent node monitor object.
	/// </summary>
	public class ContingentGuardState
	{
		/// <summary>
		/// True if the guard is the local guard; otherwise false.
		/// </summary>
		public bool IsLocal;
		/// <summary>
		/// True if the guard is connected via a reciprocal connection; otherwise false.
		/// </summary>
		/// <remarks>
		/// This property is true if the node has connected with a cube API connection
		/// (using the proper authentication handshake).
		/// </remarks>
		public bool IsConnected;
		/// <summary>
		/// True if the node is determined unreachable; otherwise false.
		/// </summary>
		public bool IsUnreachable;
		/// <summary>
		/// True if the node is terminated because a failed or timed-out connection.
		/// </summary>
		public bool IsTimedOut;

		/// <summary>
		/// True if guard has sent a status request.
		/// </summary>
		public bool ServiceStatusReceived;
		/// <summary>
		/// True if guard has responded to a status request.
		/// </summary>
		public bool ServiceStatusRequested;
		/// <summary>
		/// True if guard has issued a certificate.
		/// </summary>
		public bool CertificateReceived;
		/// <summary>
		/// True if a certificate has been issued to the guard.
		/// </summary>
		public bool CertificateIssued;
		/// <summary>
		/// True if mesh request has been received.
		/// </summary>
		public bool MeshingRequestReceived;
		/// <summary>
		/// True if mesh response has been received.
		/// </summary>
		public bool MeshingResponseReceived;

		/// <summary>
		/// True if the node guard is currently a consensus member.
		/// </summary>
		public bool IsMember;

		/// <summary>
		/// The current contingent node state.
		/// </summary>
		public ContingentNodeState LS;

		/// <summary>
		/// Interim state
		/// </summary>
		public ContingentNodeState LS0;

		/// <summary>
		/// The target state of a state transition.
		/// </summary>
		public ContingentNodeState RS;
	}
}
