/*
 * Holds the shell's settings as public string fields with no defaults or checks, so any field not
 * set stays null.
 */
namespace DORLERIA.Shell;

public class DORLERIAShellParameters
{
    public string CollectionURI;
    public string RepositoryURI;
    public string SecurityFile;
    public string SecurityPassword;
    public string ServerClass;
    public string ServerAddress;
    /// <summary>
    /// The port is stored as text, like every field here, so any number conversion happens where it
    /// is read.
    /// </summary>
    public string ServerPort;
    public string ServerCertificate;
    public string ServerCertificatePassword;
    public string CollectionManagerClass;
    public string LogDestination;
    public string ProjectDirectory;
    /// <summary>
    /// This flag and EnableLibraryBuild are strings, not booleans, so the code that reads them
    /// decides how their text is interpreted.
    /// </summary>
    public string EnableRemoteShell;
    public string EnableLibraryBuild;
    public string LocalCacheDirectory;
    public string ContainerLocation;
    public string SecurityDirectory;
    public string SettingsDirectory;
    public string Application;
    public string HostName;
    public string DebugOption;
    public string ProgramName;
    public string TraceFlags;
}
