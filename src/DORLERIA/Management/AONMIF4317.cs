using MIF;
using MIF.Data;
using MIF.Provider;

namespace DORLERIA.Management
{
    /// <summary>
    /// The management information (MIF) of the shell: sources are registered with the MI manager,
    /// and a named pipe provider answers the queries of the management domain.
    /// </summary>
    public static class AONMIF4317
    {
        private static readonly object _syncroot = new object();
        private static MINamedPipeProvider _provider;

        /// <summary>
        /// The program name the MI manager presents, set before Start.
        /// </summary>
        public static string ProgramName { get; set; }

        /// <summary>
        /// Starts the pipe provider; a second call does nothing.
        /// </summary>
        public static void Start()
        {
            lock (_syncroot)
            {
                if (_provider == null)
                {
                    if (ProgramName != null) MIManager.Instance.ProgramName = ProgramName;
                    _provider = new MINamedPipeProvider();
                    _provider.Start();
                }
            }
        }

        /// <summary>
        /// Registers an MI source under the name as its key.
        /// </summary>
        public static void RegisterSource(object source, string name)
        {
            MIManager.Instance.Register(source, new MISourceParameters { Key = name });
        }
    }
}
