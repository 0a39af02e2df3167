namespace Communication.Server.RSH4581;

/// <summary>
/// The answer of a shell service to one command line: the text to show and whether the session
/// has ended with it.
/// </summary>
public class RemoteShellResult
{
    public bool SessionTerminated { get; set; }

    public string Content { get; set; }
}
