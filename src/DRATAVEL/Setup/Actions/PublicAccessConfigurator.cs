using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Model;
using DRATAVEL.Setup.Abstract;

namespace DRATAVEL.Setup.Actions;

/// <summary>
/// Grants the access group the PublicAccess parameter names ("public") on the repository, as the
/// default voucher is set up: through the repository control instruction of the shell.
/// </summary>
internal class PublicAccessConfigurator : ConfiguratorAction
{
	protected override async Task ExecuteOverride()
	{
		var group = P.PublicAccess ?? throw new InvalidOperationException("E4937-06: public access group not configured.");

		using (IInstructionContextHolder ic = CreateIC())
		{
			RepositoryControlInstruction i = new RepositoryControlInstruction()
			{
				Action = "public-access",
				AccessGroup = group,
				Repository = Repository
			};

			await i.ExecuteAsync(ic);
			Trace(Verbose, "M4937-07: public access " + group + " granted.");
		}
	}
}
