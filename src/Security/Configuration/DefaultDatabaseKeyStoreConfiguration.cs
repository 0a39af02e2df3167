/*
 * Describes a persistent key store whose storage type is found by name through the partial type
 * resolver. The lookup runs on the first Storage read, and the Lazy caches its result.
 */
using System;

using Common;

namespace Security.Configuration
{
	public class DefaultDatabaseKeyStoreConfiguration : DefaultKeyStoreConfiguration
	{
		private readonly Lazy<Type> _type;

		public override Type Storage => _type.Value;
		public override string Name => "Default SQL EC Key Store";
		public override bool IsTemporary => false;

		public override string[] FreeParameters => new String[] { "Label", "Path" };

		public DefaultDatabaseKeyStoreConfiguration()
		{
			_type = new Lazy<Type>(() => PartialTypeResolver.Resolve("Security.Persistence.DatabaseStorage", null));
		}
	}
}
