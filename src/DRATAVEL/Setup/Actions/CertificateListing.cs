/*
 * Builds a text listing of the personal certificate store at each store location the chain
 * validator exposes, and writes it to the trace as one message. Within a store, certificates are
 * sorted by subject, and each line shows the hash, a star when a private key is present, and
 * subject and issuer cut to 30 characters. A store that fails to open or enumerate adds its error
 * text to the listing, and the loop goes on with the next location.
 */
using System;
using System.Threading.Tasks;
using DRATAVEL.Setup;
using DRATAVEL.Setup.Abstract;
using Common;

using _DORLERIA = DORLERIA.Security;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Linq;

namespace DRATAVEL.Setup.Actions
{
   internal class CertificateListing : ConfiguratorAction
   {
      protected override Task ExecuteOverride()
      {
         var blr = new StringBuilder();

         foreach (var ns in _DORLERIA.PfxChainValidator.StoreLocations)
         {
            Log.Restraint($"R5024-05: try {ns} ...");
            
            // Only the personal store is listed, though the loop allows more store names.
            foreach (var sn in new[]{StoreName.My})
            {
               blr.AppendFormat("  key store {0}/{1}", ns, sn);
               blr.AppendLine();

               try
               {

                  using (var content = new X509Store(sn, ns))
                  {
                     content.Open(OpenFlags.ReadOnly);
                     foreach (var cert in from c in content.Certificates.Cast<X509Certificate2>() orderby c.Subject select c)
                     {
                        // The -30 widths pad subject and issuer on the right, so after truncation
                        // both columns line up at exactly 30 characters.
                        blr.AppendFormat("    {0} {1} {2,-30} {3,-30}", cert.GetCertHashString(), cert.HasPrivateKey ? "*" : " ", TruncateString(cert.Subject, 30), TruncateString(cert.Issuer, 30));
                        blr.AppendLine();
                     }
                  }
               }
               catch (Exception x)
               {
                  blr.AppendLine($"E5024-04: key store listing error:\n{x.ToSummaryString()}");
               }
            }
         }

         Trace(true, $"M5024-01: platform certificate store listing:\n{blr}");

         return Task.FromResult(0);
      }

      /// <summary>
      /// Returns the text unchanged when it fits the limit; for a 45-character subject and a limit
      /// of 30, only the first 30 characters are kept.
      /// </summary>
      private string TruncateString(string argument, int limit)
      {
         if (limit >= argument.Length)
         {
            return argument;
         }
         else
         {
            return argument.Substring(0, limit);
         }
      }
   }
}
