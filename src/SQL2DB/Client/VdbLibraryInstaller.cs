/*
 * Verifies that the SQL2DB database library is already installed, and throws ApplicationException
 * when it is not.
 */
namespace SQL2DB.Client;

using System;

public class VdbLibraryInstaller {

    public void Install() {
        if (!LibraryInstaller.IsLibraryInstalled)
            throw new ApplicationException("E5141-03: SQL2DB database library unavailable.");
    }
}
