/*
 * Writes the configurator's current credential to a file through its protection service, using
 * FileName and a password wrapped from the plain-text Password. When no credential is present it
 * only logs an error, and the returned task completes either way.
 */
using System.Threading.Tasks;
using DRATAVEL.Setup;
using DRATAVEL.Setup.Abstract;
using Common;

using System.Security.Cryptography.X509Certificates;

using _DORLERIA =  DORLERIA.Security;

namespace DRATAVEL.Setup.Actions
{
   internal class CertificateExporter : ConfiguratorAction
   {
      public string FileName { get; set; }

      public string Password { get; set; }


      protected override Task ExecuteOverride()
      {
         var credential = Configurator.Credential;
         
         if (null != credential)
         {
            var cp = new _DORLERIA.Data.CredentialParameters();
            
            cp.FileName = FileName;
            cp.Password = global::Security.PasswordFactory.FromPlainText(Password);

            Configurator.Protection.Save(credential, cp);
         }
         else
         {
            Trace(true, LogSeverity.error, $"E5025-04: credential unavailable.");
         }

         // All work is synchronous, so an already completed task is returned.
         return Task.FromResult(0);
      }
   }
}
