using DORLERIA.Changes;
using DORLERIA.Namespaces;
using DORLERIA.Serialization;
using Common;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.Pkcs;

namespace DORLERIA.Interfaces
{
	public interface IChangeSetStore
	{
		AnchorData AnchorData { get; }
		string Location { get; }
		/// <summary>
		/// Returns the identifying descriptor or null.
		/// </summary>
		object Credential { get; }
		/// <summary>
		/// Returns the runtime protection formula, such
		/// as a certificate thumbprint, or null.
		/// </summary>
		object Protection { get; }
		/// <summary>
		/// Returns the optional, possibly zero-length enumerable of 
		/// 32-byte lists of valid message signing public keys for this key.
		/// </summary>
		IEnumerable<byte[]> PolicyKeys { get; }

		/// <summary>
		/// Connect only starts connecting, so this may still be false after Connect returns.
		/// </summary>
		bool IsReady { get; }
		/// <summary>
		/// Start the connection process.
		/// </summary>
		void Connect(object credential);
		event EventHandler Notify;

		void Load();
		void Publish(ChangeSet cset, ChangeSetPublishParameters parameters);
		/// <summary>
		/// The pointer is passed by ref, so the store can hand back an updated position for the
		/// next call.
		/// </summary>
		IEnumerable<ChangeSet> Fetch(ref object pointer);

		/// <summary>
		/// Retrieves a sequence of Snapshot records matching the given criteria, optionally in a specific order.
		/// </summary>
		/// <param name="parameters">The criteria the returned records must match</param>
		/// <returns></returns>
		IEnumerable<Snapshot> QuerySnapshots(SnapshotQueryParameters parameters);


	}

	/// <summary>
	/// These diagnostics are kept apart from IChangeSetStore, so a store need not implement them.
	/// </summary>
	public interface IChangeSetStoreDiagnostics
	{
		double LoadingDuration { get; }
		int NumberOfSnapshotsApplied { get; }
		int NumberOfChangeSetsApplied { get; }
	}
}
