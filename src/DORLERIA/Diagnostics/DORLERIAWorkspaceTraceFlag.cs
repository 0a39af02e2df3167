using Common;
using System;

namespace DORLERIA.Diagnostics
{
    /// <summary>
    /// A trace flag to capture Workspace trace information.
    /// </summary>
    public class
        DORLERIAWorkspaceTraceFlag
    {
    }

    /// <summary>
    /// A trace flag to capture Workspace trace information.
    /// </summary>
    public class
        DORLERIAWorkspaceVerboseTraceFlag
        : DORLERIAWorkspaceTraceFlag
    {
    }

    /// <summary>
    /// A trace flag to capture Workspace trace information
    /// </summary>
    public class
        DORLERIAWorkspaceStateTraceFlag
        : DORLERIAWorkspaceTraceFlag
    {
    }

    /// <summary>
    /// Captures events that involve a change to repository state, relative to the model
    /// content.
    /// </summary>
    public class
        DORLERIAWorkspaceEventsTraceFlag
        : DORLERIAWorkspaceTraceFlag
    {
    }

    /// <summary>
    /// Captures all workspace IO.
    /// </summary>
    public class
        DORLERIAWorkspaceIOTraceFlag
        : DORLERIAWorkspaceTraceFlag
    {
    }

    /// <summary>
    /// Flags that deploys notification tracing.
    /// </summary>
    public class
        DORLERIAWorkspaceChangeNotifyTraceFlag
        : DORLERIAWorkspaceTraceFlag
    {
    }

    /// <summary>
    /// Enables workspace warnings; it derives from the workspace flag like its siblings.
    /// </summary>
    public class DORLERIAWorkspaceWarningsTraceFlag
        : DORLERIAWorkspaceTraceFlag
    {
    }

    /// <summary>
    /// Enables trace of workspace mount operations, under the workspace flag.
    /// </summary>
    public class DORLERIAWorkspaceMountTraceFlag
        : DORLERIAWorkspaceTraceFlag
    {
    }
}
