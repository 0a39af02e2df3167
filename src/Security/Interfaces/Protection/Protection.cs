/*
 * A factory creates an IKeyStream or reopens one from its IV; IKeyStream reads from a settable
 * Position, and IStreamProtectionSupport adds IGHASH creation, IV generation and block encryption.
 */
using Security.Interfaces.Algorithms;

namespace Security.Interfaces.Protection
{
	public interface IKeyStream {
		byte[] IV { get; }
		long Position { get; set; }
		int Read(byte[] buffer, int offset, int length);
	}

	[Common.ObjectFactory]
	public interface IKeyStreamFactory : ISecuritySetup, ISecurityProperties {
		IKeyStream CreateKeyStream();
		IKeyStream OpenKeyStream(byte[] iv);
	}

	public interface IStreamProtectionSupport : ISecurityProperties {
		IGHASH CreateGHASH();
		byte[] GenerateIV();
		byte[] EncryptBlock(byte[] counter);
	}
}
