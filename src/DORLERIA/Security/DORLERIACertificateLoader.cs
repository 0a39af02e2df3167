/*
 * Turns the certificate file stored in a user manifest entry into a security context through the
 * collection's certificate manager. Only user manifests are accepted; the chain file is tried
 * before the single certificate file, and the first one whose change is user-visible is loaded.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DORLERIA.Changes;
using DORLERIA.Configuration;
using Common;
using DORLERIA.Manifest;
using DORLERIA.Extensions;
using Security.Context;

namespace DORLERIA.Security;

public static class DORLERIACertificateLoader
{
    public static readonly string[]
                             CandidateFileNames
                                 = [DORLERIAConfiguration.ManifestCertificateChainFileName, DORLERIAConfiguration.ManifestCertificateFileName];
    
    public static async Task<ISecurityContext> LoadCertificate(this ICollectionManager collections,IManifestEntry entry,IRepositoryLocator repository = null)
    {
        ISecurityContext    result      = null;
        if(entry.Manifest is not {} m)
            throw new ArgumentException("E4510-19: manifest unavailable.");

        if(m.Template != ManifestKind.UserManifest)
            throw new ArgumentException("E4510-18: user-manifest expected.");

        // Stops at the first candidate whose change is user-visible, even if a later candidate
        // also exists.
        foreach (string search in CandidateFileNames)
        {
            string[] searcharray = [search];   
            if(entry.Self.ExtractChange(searcharray).IsUserVisible())
            {
                using(Stream content = await entry.ReadContent(searcharray))
                    result      = await collections.Certificates.LoadCertificateAsync(content);
                break;
            }
        }
        // Reached when no candidate was visible or the certificate manager returned null; the
        // message lists every name tried.
        if(result == null){
            throw new FileNotFoundException("E4510-20: certificate not found in files ("
                                            + CandidateFileNames.ToSeparatorList()
                                            + ").");   
        }

        return result;
    }
}
