/*
 * Checks that a key container file holding three bytes that do not load as a PFX makes
 * CreatePublicKey throw, and that the file is left exactly as written. The test provider works in
 * a fresh temporary folder, which the finally block deletes.
 */
using BRIVOTEC.Security.Implementation;
using Xunit;

namespace core.tests.BRIVOTEC;

public class CubeNetSecurityProviderTests
{
    private sealed class Provider : X4036SecurityProvider
    {
        public string Directory = Path.Combine(Path.GetTempPath(), "cubenet-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Creates the folder if it is missing and returns its full path, so every provider
        /// instance gets its own empty directory.
        /// </summary>
        protected override string ValidateSecurityDirectory() => System.IO.Directory.CreateDirectory(Directory).FullName;
    }

    [Fact]
    public void AKeyContainerThatCannotBeLoadedIsReportedAndNotOverwritten()
    {
        var provider = new Provider();
        var file = Path.Combine(provider.SecurityDirectory, "stored.pfx");
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        try
        {
            Assert.ThrowsAny<Exception>(() => provider.CreatePublicKey("stored.pfx"));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
        }
        finally { Directory.Delete(provider.Directory, true); }
    }
}
