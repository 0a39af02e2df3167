/*
 * Describes a persistent PSCM key store backed by FileStorage; its name carries a "(Local)"
 * suffix.
 */
using System;

using Security.Persistence;

using Security.Configuration;
using Security.Interfaces.KeyStores;

namespace Security.Configuration
{
	public class PscmLocalFileKeyStoreConfiguration : PscmKeyStoreConfiguration
	{
		public override bool IsTemporary => false;
		public override string Name => base.Name + " (Local)";
		public override System.Type Storage => typeof(FileStorage);
	}
}
