/*
 * Declares two compile-time string constants for other code to reference.
 */
namespace Security.Configuration
{
	class SecurityConstants
	{
		public const string CatalogOuterProtectionTweak = "quasadex:protection:P2GRZMK66ULZW5SYBO4KVPX54NXKSURU";
		public const string KeyStorePrivateProtectionTweak = "quasadex:protection:UBMUOMZH2XOQNCX24EIN3LMEHHIEDTTP";
	}
}
