/*
 * Runs the shell program from a command file. Run writes the given commands after a mount line
 * that attaches the temporary collection folder at /t. It then runs the program with the config
 * file written in the constructor and returns the exit code together with the header of every log
 * message captured during the run. Configuration and the workspace manager are reset in the
 * constructor, and configuration again in Dispose, so each test sees only its own config. Tests
 * check files on disk as well as printed lines.
 */
using System;
using System.IO;
using System.Linq;
using Common.Logging;
using DORLERIA.Configuration;
using DORLERIA.Shell;
using Xunit;

namespace core.tests.DORLERIA;

/// <summary>
/// The shell program run in-process as aonsh runs it, with an aonsh.config and a command file in a
/// temporary folder; its output is what it prints through the log.
/// </summary>
[Collection("SQL2DB engine")]
public sealed class DORLERIAShellProgramTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("aonsh").FullName;
    private readonly string _collection;
    private readonly string _config;

    public DORLERIAShellProgramTests()
    {
        // Configuration and workspaces are static, so values from an earlier test would otherwise
        // carry over into this one.
        DORLERIAConfiguration.Reset();
        DORLERIAWorkspaceManager.Clear();
        _collection = Directory.CreateDirectory(Path.Combine(_folder, "coll")).FullName;
        _config = Path.Combine(_folder, "aonsh.config");
        // Only these three directories are set here; the credential directory checked later is
        // derived from the security directory.
        File.WriteAllText(_config, "<configuration><appSettings>"
            + $"<add key=\"SecurityDirectory\" value=\"{Path.Combine(_folder, "sec")}\"/>"
            + $"<add key=\"SettingsDirectory\" value=\"{Path.Combine(_folder, "set")}\"/>"
            + $"<add key=\"ContainerLocation\" value=\"{Path.Combine(_folder, "con")}\"/>"
            + "</appSettings></configuration>");
    }

    public void Dispose()
    {
        DORLERIAConfiguration.Reset();
        Directory.Delete(_folder, true);
    }

    private (int rc, string[] output) Run(params string[] commands)
    {
        var file = Path.Combine(_folder, "commands.txt");
        // The collection folder is given as a file URI and mounted at /t ahead of the test's
        // commands, which is why every command uses /t paths.
        File.WriteAllLines(file, new[] { $"mount {new Uri(_collection)} -f /t" }.Concat(commands));
        var capture = new CaptureFollower();
        // The capture follower collects what the program prints, and it is read before the log
        // context is disposed.
        using (var context = LogContextFactory.CreateExclusiveContext(this))
        using (var program = new DORLERIAShellProgram())
        {
            context.AddFollower(capture);
            // -c names the config file and -f the command file.
            var rc = program.Run("-c", _config, "-f", file);
            return (rc, capture.Read().Select(m => m.Header).ToArray());
        }
    }

    [Fact]
    public void CommandFileMountsAFolderWritesListsAndReadsAFile()
    {
        var (rc, output) = Run("write /t/a.txt hello world", "ls /t", "cat /t/a.txt");

        Assert.Equal(0, rc);
        // write ends its text with CRLF, so "hello world" takes 11 + 2 = 13 bytes on disk, the
        // size the listing shows.
        Assert.Equal("hello world\r\n", File.ReadAllText(Path.Combine(_collection, "a.txt")));
        Assert.Contains(output, h => h.StartsWith("a.txt ") && h.Contains("|file") && h.Contains("13|"));
        Assert.Contains("hello world\r\n", output);
    }

    [Fact]
    public void CopyToALocalFolderKeepsTheFileName()
    {
        var local = Directory.CreateDirectory(Path.Combine(_folder, "out")).FullName;
        var (rc, _) = Run("write /t/c.txt gamma", $"copy /t/c.txt -ld {local}");

        Assert.Equal(0, rc);
        // Only the copied file lands in the folder, under the source file's name.
        Assert.Equal(new[] { Path.Combine(local, "c.txt") }, Directory.GetFileSystemEntries(local));
        Assert.Equal("gamma\r\n", File.ReadAllText(Path.Combine(local, "c.txt")));
    }

    [Fact]
    public void MoveToALocalFolderRemovesTheSource()
    {
        var local = Directory.CreateDirectory(Path.Combine(_folder, "out")).FullName;
        var (rc, _) = Run("write /t/m.txt delta", $"move /t/m.txt -ld {local}");

        Assert.Equal(0, rc);
        Assert.Equal("delta\r\n", File.ReadAllText(Path.Combine(local, "m.txt")));
        // Move leaves no file behind in the collection folder.
        Assert.False(File.Exists(Path.Combine(_collection, "m.txt")));
    }

    [Fact]
    public void ConfigurationIsReadFromTheConfigFileAndDerivedDirectoriesFollowIt()
    {
        var (rc, _) = Run();

        Assert.Equal(0, rc);
        Assert.Equal(Path.Combine(_folder, "sec"), DORLERIAConfiguration.SecurityDirectory);
        Assert.Equal(Path.Combine(_folder, "set"), DORLERIAConfiguration.SettingsDirectory);
        Assert.Equal(Path.Combine(_folder, "con"), DORLERIAConfiguration.ContainerLocation);
        Assert.Equal(Path.Combine(_folder, "sec", "PFX"), DORLERIAConfiguration.CredentialDirectory);
        // This config sets no project directory, and none is derived.
        Assert.Null(DORLERIAConfiguration.ProjectDirectory);
    }

    [Fact]
    public void AliasesQuotedArgumentsAndAnUnknownCommandAreParsedByTheirRules()
    {
        // The quotes keep the double blank inside one argument, and the remaining words join with
        // single blanks; type and dir here act as cat and ls.
        var (rc, output) = Run("write /t/q.txt \"two  blanks\" and one", "frobnicate /t", "type /t/q.txt", "dir /t");

        Assert.Equal(0, rc);
        // An unknown command is reported while the run goes on and still ends with exit code 0.
        Assert.Contains("E4837-28: command 'frobnicate' was not supported.", output);
        Assert.Contains("two  blanks and one\r\n", output);
        Assert.Contains("-- listing of '/t':", output);
    }

    [Fact]
    public void HelpPrintsTheCommandListAndTheTextOfACommand()
    {
        var (rc, output) = Run("help", "help ls");

        Assert.Equal(0, rc);
        Assert.Contains(output, h => h.Contains("command-listing (cl)"));
        // help ls must not print a message with this code.
        Assert.DoesNotContain(output, h => h.Contains("M4423-01"));
    }

    [Fact]
    public void AnEllipticCurveUserLogsIn()
    {
        // The user is created and then logged in within the same run.
        var (rc, output) = Run("user-create alice -m ecc -p-", "login alice");

        Assert.Equal(0, rc);
        Assert.Contains("M4830-10: user 'alice' created.", output);
    }

    [Fact]
    public void ChecksumWithContentCheckingReportsAContentThatNoLongerMatchesItsDigest()
    {
        Run("write /t/k.txt kappa", "checksum /t -cc");
        var file = Path.Combine(_collection, "k.txt");
        var written = File.GetLastWriteTimeUtc(file);
        File.WriteAllText(file, "KAPPA\r\n");
        // Restoring the old write time hides the edit from a timestamp check, so only comparing
        // the content against its digest can find it.
        File.SetLastWriteTimeUtc(file, written);
        // Cleared so that the next run mounts the collection afresh.
        DORLERIAWorkspaceManager.Clear();

        // This failure escapes Run as an exception instead of ending in an exit code.
        var error = Assert.ThrowsAny<Exception>(() => Run("checksum /t -cc"));

        // The error code is found on the innermost exception.
        Assert.StartsWith("E5053-09", error.GetBaseException().Message);
    }
}
