/*
 * Describes a persistent PKS key store backed by FileStorage, with Label and Path as its free
 * parameters.
 */
using System;

using Security.Interfaces.KeyStores;
using Security.Exceptions;
using Security.Persistence;

using Common;

namespace Security.Configuration
{
	public class PksLocalFileKeyStoreConfiguration : PksKeyStoreConfiguration
	{
		public override Type Storage => typeof(FileStorage);
		public override string Name => "PKS Local File EC Key Store";
		public override bool IsTemporary => false;

		public override string[] FreeParameters => new String[] { "Label", "Path" };
	}
}
