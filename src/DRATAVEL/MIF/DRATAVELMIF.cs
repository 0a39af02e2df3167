using MIF;
using MIF.Data;
using MIF.Provider;

namespace DRATAVEL.MIF
{
    /// <summary>
    /// The management information (MIF) of the repository host: the host's sources are registered
    /// with the MI manager, and a named pipe provider answers the queries of the management domain.
    /// </summary>
    public static class DRATAVELMIF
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
        /// Registers an MI source under the label as its key, with the given tags.
        /// </summary>
        public static void RegisterSource(object source, string label, string[] tags)
        {
            MIManager.Instance.Register(source, new MISourceParameters { Key = label }.WithTags(tags));
        }
    }
}
