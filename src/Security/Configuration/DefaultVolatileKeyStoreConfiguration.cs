/*
 * Describes a temporary key store that overrides only its name and IsTemporary.
 */
namespace Security.Configuration
{
	public class DefaultVolatileKeyStoreConfiguration : DefaultKeyStoreConfiguration
	{
		public override string Name => "Default Temporary EC Key Store";

		public override bool IsTemporary => true;
	}
}
