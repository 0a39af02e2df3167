using System.Threading.Tasks;
using DRATAVEL.Data;

namespace DRATAVEL.Setup
{
	/// <summary>
	/// Zero means not chosen yet.
	/// </summary>
	public enum DRATAVELInstallationType
	{
		Unspecified = 0,
		Standalone = 1,
		Distributed = 2
	}


	public interface IRepositoryConfigurator
    {
        /// <summary>
        /// Protection is typed as object; its expected form is fixed by the implementation.
        /// </summary>
        object Protection { get; set; }
        /// <summary>
        /// Name of the configuration file; null for default configuration file name
        /// </summary>
        string ConfigurationFileName { get; set; }
        /// <summary>
        /// Set this along with ConfigurationFileName before Start.
        /// </summary>
        string WorkingDirectory { get; set; }

        Task Start();
    }
}
