/*
 * Describes a persistent PSCM key store backed by DatabaseStorage.
 */
using System;

using Security.Persistence;

namespace Security.Configuration
{
	public class PscmDatabaseKeyStoreConfiguration : PscmKeyStoreConfiguration
	{
		public override Type Storage => typeof(DatabaseStorage);

		public override bool IsTemporary => false;
	}
}
