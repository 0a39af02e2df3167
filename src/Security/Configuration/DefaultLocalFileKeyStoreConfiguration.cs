/*
 * Describes a persistent key store backed by FileStorage, with Label and Path as its free
 * parameters.
 */
using System;

using Security.Persistence;

namespace Security.Configuration
{
	public class DefaultLocalFileKeyStoreConfiguration : DefaultKeyStoreConfiguration
	{
		public override Type Storage => typeof(FileStorage);
		public override string Name => "Default Local File EC Key Store";
		public override bool IsTemporary => false;

		public override string[] FreeParameters => new String[] { "Label", "Path" };
	}
}
