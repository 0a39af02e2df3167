/*
 * Sends a voucher-setup control instruction for the repository with the configured default voucher
 * code; capacity and quota fall back to fixed defaults when they are not set.
 */
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Model;
using DRATAVEL.Setup.Abstract;

namespace DRATAVEL.Setup.Actions;

internal class VoucherCodeConfigurator : ConfiguratorAction
{		
	protected override async Task ExecuteOverride()
	{
        using (IInstructionContextHolder ic = CreateIC())
        {
            RepositoryControlInstruction i = new RepositoryControlInstruction()
            {
                Action = "voucher-setup",
                VoucherCode = P.VoucherCodeDefault,
                CapacityRequested = P.CapacityDefault ?? "1gby",
                QuotaRequested = P.QuotaDefault ?? "1gb",
                Repository = Repository
            };

            // If execution throws, the success trace is skipped, and the using block still
            // disposes the context.
            await i.ExecuteAsync(ic);
            Trace(Verbose, "M4995-19: voucher setup successful.");
        }
    }
}
