/*
 * Keeps typeof references to the digest and null write streams in an instance array.
 */
using System;

using Security.Streams;

namespace Security.Configuration.Components
{
	class SECURITY_STREAMS_ComponentTypeSet
	{
		private readonly Type[] _types =
		{
			typeof(SHA256DigestWriteStream),
			typeof(SHA256DigestReadStream),
			typeof(NullWriteStream)
		};
	}
}
