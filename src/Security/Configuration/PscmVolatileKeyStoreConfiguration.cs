/*
 * Describes a temporary PSCM key store; its name carries a "(Volatile)" suffix.
 */
namespace Security.Configuration
{
	public class PscmVolatileKeyStoreConfiguration : PscmKeyStoreConfiguration
	{
		public override bool IsTemporary => true;

		public override string Name => base.Name + " (Volatile)";
	}
}
