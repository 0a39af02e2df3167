/*
 * Runs one command string through the shell program with output requested, then turns the
 * program's result into a remote shell result. The result keeps the session-terminated flag and
 * the output text, and the text is wrapped in ANSI red codes when the program reports an error.
 */
using System.Threading.Tasks;
using Communication.Server.RSH4581;
using DORLERIA.Shell.Data;

namespace DORLERIA.Shell;

public class DORLERIARemoteShellService : IShellService
{
    const string ColorRed = "\u001B[31m";
    const string ResetColor = "\u001B[0m";

    protected DORLERIAShellProgram Shell { get; }

    public DORLERIARemoteShellService(DORLERIAShellProgram shell)
    {
        Shell = shell;
    }

    public async Task<RemoteShellResult> ExecuteCommand(string command)
    {
        var parameters = new ShellCommandParameters()
        {
            CommandText = command,
            WantOutput = true
        };
        var result = await Shell.ExecuteAsync(parameters);
        return new RemoteShellResult()
        {
            SessionTerminated = result.SessionTerminated,
            Content = result.Error != null ? ColorRed + result.Content + ResetColor : result.Content
        };
    }
}
