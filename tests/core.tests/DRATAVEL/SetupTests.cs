/*
 * Drives the interactive setup dialog with scripted console lines and checks the default.config it
 * writes. RunSetup swaps console input and output for a string reader and writer, resolves the
 * configurator by type name, and waits up to sixty seconds for Start to finish. It restores the
 * console whether or not setup succeeds. Each test copies ConfigurationChain, puts a fresh data
 * path at index 3, appends further answers and ends the session with "q". The "console" collection
 * keeps these tests from running in parallel with other console users.
 */
using System.Security.Cryptography.X509Certificates;
using Common;
using DRATAVEL.Configuration;
using DRATAVEL.Setup;
using Xunit;

namespace core.tests.DRATAVEL;

/// <summary>
/// The setup dialog reached as `cuho setup` reaches it, driven with scripted console input.
/// </summary>
[Collection("console")]
public class SetupTests
{
    private static void RunSetup(string directory, params string[] lines)
    {
        var input = Console.In;
        var output = Console.Out;
        // The trailing newline lets the last answer be read as a complete line too.
        Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
        Console.SetOut(new StringWriter());
        try
        {
            var configurator = (IRepositoryConfigurator)Activator.CreateInstance(PartialTypeResolver.Resolve("DRATAVEL.Setup.CUBE5003Configurator", null));
            configurator.WorkingDirectory = directory;
            // Wait returns false on timeout, so a dialog that is still waiting for input fails the
            // test instead of hanging it.
            Assert.True(configurator.Start().Wait(TimeSpan.FromSeconds(60)), "setup ended");
        }
        finally
        {
            // Restored in finally so that a failing setup does not leave later tests reading this
            // script or writing into a discarded writer.
            Console.SetIn(input);
            Console.SetOut(output);
        }
    }

    private static string CreateDirectory()
    {
        var directory = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// One configuration pass in order: index 3 is the data directory slot, index 9 is a port out
    /// of range that must be refused, and index 10 is the port accepted on the second ask. The
    /// empty answers take the dialog's defaults.
    /// </summary>
    private static readonly string[] ConfigurationChain =
    {
        "1", "repo.localhost", "Test Repository", "", "1", "", "", "1", "", "99999", "47120",
        "", "", "", "", "", "", "", "1", "y",
    };

    [Fact]
    public void ConfigurationChainWritesDefaultConfig()
    {
        var directory = CreateDirectory();
        var data = Path.Combine(directory, "data");

        var chain = ConfigurationChain.ToArray();
        // A path under the test's own temp directory, so the data directory the dialog creates can
        // be checked.
        chain[3] = data;
        RunSetup(directory, chain.Append("q").ToArray());

        var p = ConfigurationHelper.LoadConfigurationParameters(Path.Combine(directory, "default.config"));
        Assert.Equal(("repo.localhost", "Test Repository", data, "VDB"), (p.HostName, p.RepositoryDisplayName, p.DataDirectory, p.DatabaseProvider));
        Assert.Equal(("REPO", "REPO.bup", "https"), (p.DatabaseCatalogName, p.DatabaseBackupFileName, p.Protocols));
        // the port typed out of range was refused and asked again
        Assert.Equal("47120", p.RepositoryLocalHttpPort);
        Assert.Equal(("REPO", "CUBE Repository Host REPO"), (p.ServiceName, p.ServiceDisplayName));
        // Setup must create the data directory, not just record its path.
        Assert.True(Directory.Exists(data));
    }

    [Fact]
    public void SecondEditingPassAsksForThePortAgain()
    {
        var directory = CreateDirectory();
        var chain = ConfigurationChain.ToArray();
        chain[3] = Path.Combine(directory, "data");
        // Edit Configuration in the same session: every answer kept but the port
        var edit = new[] { "2", "", "", "", "", "", "", "", "", "47121" }.Concat(ConfigurationChain.Skip(11));
        RunSetup(directory, chain.Concat(edit).Append("q").ToArray());

        var p = ConfigurationHelper.LoadConfigurationParameters(Path.Combine(directory, "default.config"));
        Assert.Equal(("47121", "REPO"), (p.RepositoryLocalHttpPort, p.ServiceName));
    }

    [Fact]
    public void SelfSignedCertificateServesTheHostName()
    {
        var directory = CreateDirectory();
        var chain = ConfigurationChain.ToArray();
        chain[3] = Path.Combine(directory, "data");
        // After the configuration pass, the answers c, 2 and 1 lead on through the menu. The
        // assertions below check that they produced a self-signed certificate for the host name.
        RunSetup(directory, chain.Concat(new[] { "c", "2", "1", "q" }).ToArray());

        var p = ConfigurationHelper.LoadConfigurationParameters(Path.Combine(directory, "default.config"));
        // The source names the pfx file, "plain" and an empty password, matching the empty
        // password it is loaded with below.
        Assert.Equal("repo.localhost.pfx:plain:", p.RepositoryCertificate);
        using var certificate = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(directory, "repo.localhost.pfx"), "");
        Assert.True(certificate.HasPrivateKey);
        Assert.Equal("repo.localhost", certificate.GetNameInfo(X509NameType.SimpleName, false));
        var usage = certificate.Extensions.OfType<X509KeyUsageExtension>().Single().KeyUsages;
        // HasFlag with the combined value holds only when both DigitalSignature and
        // KeyEncipherment are set.
        Assert.True(usage.HasFlag(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment));
    }
}
