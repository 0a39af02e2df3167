/*
 * Tests the host's command line. Actions run in the order given; -p sets a configuration property
 * from "name=value", -s sets the repository name and -d the working directory. It also covers
 * install and uninstall through the platform's service installer and the interactive shell's end
 * conditions. The Host subclass parses arguments in its constructor the way Run does, and exposes
 * the resulting actions and parameters.
 */
using DRATAVEL;
using DRATAVEL.Configuration;
using DRATAVEL.Shell;
using Platform.Services;
using Xunit;

namespace core.tests.DRATAVEL;

/// <summary>
/// xUnit does not run tests of one collection in parallel, which matters because the shell test
/// swaps the process-wide Console.In.
/// </summary>
[Collection("console")]
public class HostProgramTests
{
    // The host's parsing as Run does it: the argument parser first, then the action list.
    class Host : DRATAVELHostProgram
    {
        /// <summary>
        /// ToArray forces the whole argument list to be parsed in the constructor, so an unknown
        /// property throws while the Host is being built.
        /// </summary>
        public Host(params string[] args) => ArgumentParser.Parse(args).ToArray();

        /// <summary>
        /// Actions is evaluated when read, so an unknown action only throws here and not in the
        /// constructor.
        /// </summary>
        public string[] ActionNames => Actions.Select(a => a.Name).ToArray();

        public CUBEConfigurationParameters Given => CommandLineParameters;
    }

    [Fact]
    public void ActionsRunInTheGivenOrderAndPropertiesKeepTextAfterTheFirstEqualSign()
    {
        // The value is split at the first '=' only, so "b=c" stays part of the LogDestination
        // value.
        using var host = new Host("status", "-p", "RepositoryLocalHttpPort=4713", "Config", "-p", "LogDestination=http://a/?b=c", "-s", "repo1", "remove");

        Assert.Equal(new[] { "status", "Config", "remove" }, host.ActionNames);
        Assert.Equal("4713", host.Given.RepositoryLocalHttpPort);
        Assert.Equal("http://a/?b=c", host.Given.LogDestination);
        Assert.Equal("repo1", host.Given.RepositoryName);

        using var none = new Host("-v");
        // With options but no action, the action list is just "help".
        Assert.Equal(new[] { "help" }, none.ActionNames);
    }

    [Fact]
    public void AnUnknownActionOrPropertyIsRefused()
    {
        using var host = new Host("status", "frobnicate");
        Assert.Contains("E4834-04", Assert.Throws<ArgumentException>(() => host.ActionNames).Message);

        // The refusal names the unknown property in quotes.
        Assert.Contains("'HttpPort'", Assert.Throws<ArgumentException>(() => new Host("-p", "HttpPort=4713")).Message);
    }

    [Fact]
    public void InstallRegistersTheServiceAndUninstallRemovesIt()
    {
        var name = "test-" + Guid.NewGuid().ToString("N");
        var directory = Directory.CreateTempSubdirectory().FullName;
        var installer = ServiceInstallerFactory.GetServiceInstaller();

        using (var host = new DRATAVELHostProgram())
            host.Run(new[] { "install", "-d", directory, "-p", "ServiceName=" + name });
        // The service installer reports the service, registered under the name given with -p, as
        // installed.
        Assert.True(installer.QueryStatus(name).IsInstalled);

        using (var host = new DRATAVELHostProgram())
            host.Run(new[] { "uninstall", "-d", directory, "-p", "ServiceName=" + name });
        Assert.False(installer.QueryStatus(name).IsInstalled);
    }

    [Fact]
    public void ShellEndsAtQuitOrAtTheEndOfInput()
    {
        using var host = new Host();
        // The first Run reads "bogus" and then stops at "quit", leaving "config" unread.
        var input = new StringReader("bogus\nquit\nconfig\n");
        var console = Console.In;
        Console.SetIn(input);
        try
        {
            new CUBERepositoryShell(host).Run();
            Assert.Equal('c', (char)input.Peek());

            new CUBERepositoryShell(host).Run();
            // The second Run reads "config" and then ends because there is no more input.
            Assert.Equal(-1, input.Peek());
        }
        finally
        {
            // Restores the real console input even if an assertion fails.
            Console.SetIn(console);
        }
    }
}
