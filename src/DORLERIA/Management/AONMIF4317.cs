using System.Threading.Tasks;
using MIF;
using MIF.Data;
using DRATAVEL.MIF;

namespace DORLERIA.Management
{
    /// <summary>
    /// The management information (MIF) of the shell: sources are registered with the MI manager,
    /// and a named pipe provider answers the queries of the management domain.
    /// </summary>
    public static class AONMIF4317
    {
        /// <summary>
        /// The program name the MI manager presents, set before Start.
        /// </summary>
        public static string ProgramName
        {
            get => DRATAVELMIF.ProgramName;
            set => DRATAVELMIF.ProgramName = value;
        }

        /// <summary>
        /// Starts the process's pipe provider (the one the host's MIF starts); a second call does nothing.
        /// </summary>
        public static void Start() => DRATAVELMIF.Start();

        /// <summary>
        /// Registers an MI source under the name as its key; an object that is no MI source itself
        /// (the workspace) is presented by a source answering with its record.
        /// </summary>
        public static void RegisterSource(object source, string name)
        {
            MIManager.Instance.Register(source as IMISource ?? new ObjectSource(source, name), new MISourceParameters { Key = name });
        }

        /// <summary>
        /// The record of a registered object: its name, type and state as it describes itself.
        /// </summary>
        public class ObjectMI
        {
            public string Key;
            public string Implementation;
            public string Description;
        }

        private class ObjectSource : IMISource
        {
            private readonly object _source;
            private readonly string _name;

            public ObjectSource(object source, string name)
            {
                _source = source;
                _name = name;
            }

            public Task<MIResult> Query(MIQuery query)
            {
                var mi = new ObjectMI { Key = _name, Implementation = _source.GetType().AssemblyQualifiedName, Description = _source.ToString() };
                return Task.FromResult(new MIResult { Origin = _source.GetType().Name }.WithRecordSet(MIRecordSetFactory.CreateSelf(mi)));
            }

            public override string ToString() => _source.ToString();
        }
    }
}
