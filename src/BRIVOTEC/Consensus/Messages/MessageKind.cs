/*
 * Numbers the consensus message kinds with explicit, non-contiguous values grouped in blocks: 1–5,
 * 17–19, 33–34, 81–87 and 95.
 */
namespace BRIVOTEC.Consensus.Messages {
    public enum MessageKind {
		Insert = 1,
		Congregate = 2,
		Master = 5,

		Synchronize = 17,
		Quota = 18,
		Ping = 19,

		QUERY = 33,
		ATTACH = 34,

		StatusMessage = 81,
		CertificateMessage = 82,
		StorageMessage = 83,
		ReplicationMessage = 84,
		AuthenticationMessage = 85,

		ClientStatus = 86,
		ControlInterface = 87,

		FailureMessage = 95
    }
}
