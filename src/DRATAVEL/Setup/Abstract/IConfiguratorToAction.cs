/*
 * Internal contract that bundles read-only setup state, such as names, paths, port, elevation,
 * credential, shell and status, with callbacks to warn, record an installed certificate or a
 * reported credential, and capture a published manifest. ParametersAreComplete answers whether the
 * settings are complete. RepositoryConnect is asynchronous, with verbose false by default.
 */
using System.Threading.Tasks;
using DORLERIA;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;
using DORLERIA.Shell;
using DRATAVEL.Configuration;
using DRATAVEL.Setup.Data;
using Security.Context;

namespace DRATAVEL.Setup.Abstract
{
    interface IConfiguratorToAction
    {
        string CommonName { get; }
        string ConfigurationFileName { get; }
        ISecurityContext Credential { get; }
        bool IsProcessElevated { get; }
        CUBEConfigurationParameters P { get; }
        PfxProtectionService Protection { get; }
        IRepositoryLocator Repository { get; }
        string RepositoryLocation { get; }
        string RepositoryName { get; }
        int ServerPort { get; }
        string ServiceDisplayName { get; }
        DORLERIAShellProgram Shell { get; }
        AssessmentStatus Status { get; }
        string WorkingDirectory { get; }

        bool ParametersAreComplete();
        void Warning(string message, params object[] data);
        void CertificateInstalled(ISecurityContext credential);
        Task<RepositorySessionStatus> RepositoryConnect(bool verbose = false);
        void ReportCredential(ISecurityContext security);
        void CaptureManifestPublished(IPublicationManifest manifest);
    }
}
