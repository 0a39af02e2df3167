/*
 * Declares shell instructions and the context they run in. An instruction executes asynchronously
 * against an IInstructionContext, which supplies certificates, collections, protection, projector,
 * replication, repository and security lookups, as well as output, password prompting and trace
 * settings. IInstructionContextHolder adds IDisposable to that context.
 */
using System.Threading.Tasks;

namespace DORLERIA.Shell.Abstract
{
    public interface IInstruction
    {
        Task ExecuteAsync(IInstructionContext ic);
    }

    public interface IInstructionContext
    {
        DORLERIA.Security.ICertificateManager Certificates { get; }
        ICollectionManager Collections { get; }
        bool IsInteractiveShell { get; }
        bool IsSilent { get; }
        bool IsWorkspaceCreated { get; }
        DORLERIAShellProgram Parent { get; }
        DORLERIA.Security.IAONProtectionService Protection { get; }
        bool WantsOutput { get; }
        /// <summary>
        /// This is the only settable property on the context.
        /// </summary>
        bool WasTerminated { get; set; }

        /// <summary>
        /// All four arguments are optional: local and nothrow default to false, and colluri and
        /// mountpath default to null.
        /// </summary>
        DORLERIA.FileSystems.IFileSystemProjector GetProjector(bool local = false, bool nothrow = false, string colluri = null, string mountpath = null);
        DORLERIA.FileSystems.IFileSystemReplication GetReplication();
        /// <summary>
        /// GetRepository and GetSecurity each take an optional selector string and a required flag,
        /// which default to null and false.
        /// </summary>
        IRepositoryLocator GetRepository(string uri = null, bool @required = false);
        global::Security.Context.ISecurityContext GetSecurity(string username = null, bool @required = false);
        void SetRepository(IRepositoryLocator repository);
        /// <summary>
        /// SetSecurity has two overloads: one takes shell security parameters and the other a
        /// ready-made security context.
        /// </summary>
        void SetSecurity(DORLERIA.Shell.Data.ShellSecurityParameters sp);
        void SetSecurity(global::Security.Context.ISecurityContext security);
        void SetTraceFlags(bool enable, params string[] flags);
        /// <summary>
        /// The severity defaults to LogSeverity.unspecified.
        /// </summary>
        void Print(string text, Common.LogSeverity severity = Common.LogSeverity.unspecified);
        string GetURI(DORLERIA.Shell.Model.PathSpecModel pathspec);
        DORLERIA.Repositories.IRepositoryAccessContext GetRAC(global::Security.Context.ISecurityContext security = null);
        string ReadPasswordFromConsole(string prompt = null);
    }

    /// <summary>
    /// An instruction context handed to its creator, who disposes it when done.
    /// </summary>
    public interface IInstructionContextHolder : IInstructionContext, System.IDisposable
    {
    }
}
