/*
 * Try-pattern check of an installation, reporting a KeyStoreImplementationStatus through out.
 */
using Security.Interfaces.KeyStores;

namespace Security.Interfaces
{		
	public interface IImplementationInstaller {
		bool TryValidateInstallation(out KeyStoreImplementationStatus status);
	}		
}
