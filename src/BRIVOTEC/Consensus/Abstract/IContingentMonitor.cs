/*
 * Declares two contracts. The first is a monitor for a named contingent. It hands out per-node
 * monitors by NetworkAddress and is filled from either an ICertificateStore or a single
 * CertificateSubjectStatus. The second is a node monitor. It carries the node's address, adapter
 * bindings, certificate subject and status, membership, and its pending-status and synchronization
 * state.
 */
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Network;
using System.Collections.Generic;

namespace BRIVOTEC.Consensus.Abstract {
	public interface IContingentMonitor {

		string ContingentName { get; }

		IEnumerable<IContingentNodeMonitor> Nodes { get; }

		bool IsStatusPending { get; }
		bool IsSynchronized { get; }
		int NumberOfConsensusNodes { get; }

		IContingentNodeMonitor AcquireMonitor(NetworkAddress address);

		void Populate(ICertificateStore store);

		/// <summary>
		/// Takes one subject's status instead of a whole store.
		/// </summary>
		void Populate(CertificateSubjectStatus certstat);

		void ResetSynchronization();

		void Revalidate(ICertificateStore store);

	}

	/// <summary>
	/// Type returned by AcquireMonitor and enumerated through Nodes.
	/// </summary>
	public interface IContingentNodeMonitor {

		NetworkAddress Address { get; }

		IEnumerable<BRIVOTEC.Network.Physical.Elements.AdapterData> Bindings { get; }

		CertificateSubjectStatus CertificateStatus { get; }

		BRIVOTEC.Security.Data.Subject Subject { get; }

		bool IsActive { get; }
		bool IsLocal { get; }
		bool IsStatusPending { get; }
		bool IsServiceAssigned { get; }
		bool IsSynchronized { get; }
		bool IsMember { get; }

		Data.SynchronizationState Synchronization { get; }
		System.DateTime LastRTS { get; }

		void RegisterEndpoint(BRIVOTEC.Network.Logical.Data.ServiceEndpointDescriptor sep);

		void RegisterService(string servicename);

		System.DateTime StartSynchronization(System.DateTime lastrts);

		void SetLastRTS(Data.SynchronizationData sdata);

		void SetStatusPending(Messages.StatusMessage message);

		bool ClearPending_STATUS(Message message);
	}

}
