/*
 * Incremental hashing: CreateChild makes sub-accumulators, Write(child) takes one back in, and
 * ComputeTag combines the state with a key into a tag.
 */
namespace Security.Interfaces.Algorithms
{
	public interface IGHASHChild {
		byte[] Value { get; }
		void Write(byte[] data);
		void Write(byte[] data, int offset, int length);
		void Write(IGHASHChild child);
	}

	public interface IGHASH : IGHASHChild {
		void WriteAuthenticationData(byte[] authdata);
		IGHASHChild CreateChild();
		byte[] ComputeTag(byte[] ktag);
	}
}
