using System.Collections.Generic;

namespace QUASADEX.Commands
{
    /// <summary>
    /// Outcome of a command: its status, whether errors occurred and the items it returns (errors,
    /// descriptors and record sources).
    /// </summary>
    public class CommandResult
    {
        public CommandStatusCode Status;
        public bool HasErrors;
        public List<object> Items = new List<object>();
    }
}
