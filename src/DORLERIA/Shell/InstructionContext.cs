using DORLERIA.Collections;
using DORLERIA.FileSystems;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Data;
using DORLERIA.Shell.Model;
using Common;
using Security.Context;
using System;
using System.Text;

namespace DORLERIA.Shell
{
    /// <summary>
    /// This is a scoped environment for instruction execution. The InstructionContext simply packs a 
    /// reference to the shell program into a disposable control envelop. This object also implemnets 
    /// the methods of the IShellContext interface used by instructions.
    /// </summary>
    internal class InstructionContext : IInstructionContext, IInstructionContextHolder, IDisposable
    {
        /// <summary>
        /// These members forward to Parent, so they reflect the parent's state at the time of each
        /// call.
        /// </summary>
        public ICertificateManager Certificates => Parent.Certificates;

        public ICollectionManager Collections => Parent.Workspace;
        public bool IsInteractiveShell => Parent.IsInteractive;
        public bool IsSilent => Parent.IsSilent;
        public bool IsWorkspaceCreated => Parent.IsWorkspaceCreated;
        public DORLERIAShellProgram Parent { get; }

        public IAONProtectionService Protection => Parent.Protection;

        public StringBuilder ResultBuffer { get; set; }

        public bool WantsOutput { get; }

        public bool WasTerminated { get; set; }

        public InstructionContext(DORLERIAShellProgram parent)
        {
            Parent = parent;
            // This value is captured once at construction. Later changes to Parent.IsSilent do not
            // affect this context.
            WantsOutput = !Parent.IsSilent;
        }

        /// <summary>
        /// There is nothing to release. The using scope only bounds the context's lifetime.
        /// </summary>
        public void Dispose()
        {
        }

        public DORLERIA.FileSystems.IFileSystemProjector GetProjector(bool local, bool nothrow = false, string colluri = null, string mountpath = null)
        {
            IFileSystemProjector FS;
            ICollectionManagerEntry cme = null;
            // colluri takes precedence when both it and mountpath are given, and local is then
            // ignored. nothrow covers only a null projector: a collection that is not found always
            // throws.
            if (colluri != null || mountpath != null) {
                if (colluri != null) {
                    cme = Parent.Workspace.OpenCollectionURI(colluri);
                    if (cme == null) {
                        throw new Exceptions.CollectionNotAvailableException("E5120-16: collection  " + colluri.Quote() + " was not found.");
                    }
                } else  if (mountpath != null) {
                    cme = Parent.Workspace.OpenCollection(PathBuilder.Parse(mountpath));
                    if (cme == null) {
                        throw new Exceptions.CollectionNotAvailableException("E5120-16: no collection " + " is mounted at " + mountpath.Quote() + ".");
                    }
                }
                // The collection's FS may be null. That case is handled by the check below.
                FS = cme.FS;
            } else {
                if (!local) {
                    FS = Parent.FS;
                } else {
                    FS = Parent.LocalFS;
                }
            }

            if (FS == null && !nothrow) {
                throw new System.IO.FileNotFoundException("E4336-22: file-system projector not found.");
            }
            return FS;
        }

        public IRepositoryAccessContext GetRAC(ISecurityContext security = null)
        {
            // A new context is built on every call, and a null security is passed through.
            return new SimpleRepositoryAccessContext(security);
        }


        public IFileSystemReplication GetReplication()
        {
            // Returns null when the parent projector does not implement replication.
            return Parent.FS as IFileSystemReplication;
        }

        /// <summary>
        /// Return a repository locator for a particular uri string. The locator retrieved may be used to locate
        /// the correct repository endpoint, but a repository connection must be opened to actually do something
        /// with the repository. If the required argument is set, and the repository locator cannot be located or
        /// the uri is badly formed, an exception will be thrown. Otherwise, this method may return null. If the
        /// uri argument specified is null, return the default repository or raise and exception. If the default
        /// repository is not set the repository cannot be identified (regardless of required).
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="required"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public IRepositoryLocator GetRepository(string uri = null, bool required = true)
        {
            IRepositoryLocator locator;

            if (uri == null) {
                locator = Parent.Workspace.DefaultRepository;
            } else {
                locator = RepositoryManager.Instance.GetRepositoryLocator(uri);
            }

            // With required false, a null locator is returned to the caller.
            if (locator == null && required) {
                throw new ArgumentException("E4959-01: repository required.");
            }

            return locator;
        }

        public ISecurityContext GetSecurity(string username = null, bool required = false)
        {
            ISecurityContext security;
            if (username == null) {
                security = Parent.Security;
            } else {
                security = Certificates.LookupContext(username, false);
            }

            if (security == null && required) {
                throw new InvalidOperationException("E5172-09: security context required.");
            }

            return security;
        }

        public string GetURI(PathSpecModel pathspec)
        {
            Uri uri = new Uri(new Uri(GetProjector(pathspec.IsLocal).URI + "/"), pathspec.PathString);
            return uri.ToString();
        }

        public void Print(string text, LogSeverity severity = LogSeverity.unspecified)
        {
            // While ResultBuffer is set, output is captured there instead of printed, and severity
            // is dropped.
            if (this.ResultBuffer != null) {
                this.ResultBuffer.AppendLine(text);
            } else {
                Parent.Print(text, severity);
            }
        }

        public void SetRepository(IRepositoryLocator repository)
        {
            Parent.DefaultRepository = repository;
        }

        public void SetSecurity(ShellSecurityParameters sp)
        {
            Parent.SecurityParameters = sp;
        }

        public void SetSecurity(ISecurityContext security)
        {
            Parent.Security = security;
        }

        /// <summary>
        /// Each flag is set independently with the same enable value.
        /// </summary>
        public void SetTraceFlags(bool enable, params string[] flags)
        {
            foreach (string f in flags) {
                Parent.SetTraceFlag(f, enable);
            }
        }

        public string ReadPasswordFromConsole(string prompt = null)
        {
            ConsoleKey key;
            string input = String.Empty;

            prompt = prompt ?? "password: ";

            // The finally block blanks the line with 60 spaces and returns the cursor to column 0,
            // both on Enter and on Escape.
            try {
                Console.Write(prompt);
                do {
                    var info = Console.ReadKey(true);
                    key = info.Key;
                    // Backspace on empty input falls through every branch and is ignored.
                    if (key == ConsoleKey.Backspace && input.Length > 0) {
                        // Remove the last character from the masked input and the displayedASCII characters
                        Console.Write("\b \b");
                        input = input.Substring(0, input.Length - 1);
                    } else if (!char.IsControl(info.KeyChar)) {
                        // If a non-control character is entered add it to the masked input and write an masked '*'
                        Console.Write("*");
                        input += info.KeyChar;
                    } else if (key == ConsoleKey.Escape) {
                        throw new ApplicationException("E4517-04: password input aborted.");
                    }
                    // Stop processing key input when Enter is pressed
                } while (key != ConsoleKey.Enter);
            } finally {
                // Restore the cursor back to the start of the password line
                Console.Write("\r" + new string(' ', 60) + "\r");
            }

            return input;

        }

        public void SetTerminated()
        {
            WasTerminated = true;
        }
    }
}
