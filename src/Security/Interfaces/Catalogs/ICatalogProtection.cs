/*
 * Internal catalog that also accepts two stream protections, an outer and an inner layer.
 */
using Security.Interfaces.KeyStores;
using Security.Interfaces.Catalogs;
namespace Security.Interfaces.Catalogs
{
	interface ICatalogProtection : ICatalog {		
		void SetProtection(ISecurityStreamProtection outer, ISecurityStreamProtection inner);
	}		
}
