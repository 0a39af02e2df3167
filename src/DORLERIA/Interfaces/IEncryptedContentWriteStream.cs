/*
 * Contract for encrypted content output: Open returns a stream over the given repository,
 * alongside a digest and a source string.
 */
using Common;
using DORLERIA.Interfaces;
using System.IO;
using System.Security.Cryptography;

namespace DORLERIA.Interfaces
{
	[ObjectFactory()]
	public interface IEncryptedContentWriteStream
	{
		byte[] OriginalDigest { get; }
		string Source { get; }
		System.IO.Stream Open(IStreamRepository repository);
	}
}
