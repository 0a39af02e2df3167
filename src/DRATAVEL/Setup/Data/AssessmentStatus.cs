/*
 * Data holder for the results of a setup assessment: one flag per checked condition, from
 * elevation through service state to publishing options, plus an overall indication and the
 * repository key identifier.
 */
namespace DRATAVEL.Setup.Data
{
   public class AssessmentStatus
   {
      public bool IsElevationActive;

      public bool IsDatabaseAvailable;

      public bool IsConfigurationValid;
      
      public bool IsHostNameResolved;

      public bool IsCertificateAvailable;

      public bool IsCertificateTrustedName;

      public bool IsServiceInstalled;

      public bool IsServiceRunning;

      public bool IsConnectionWorking;

      public bool IsUserManifestPublished;

      public bool IsRepositoryManifestPublished;

      public bool IsPublicPostingEnabled;

      public bool IsVoucherCodeEnabled;

      public AssessmentIndication Indication;

      public string RepositoryKeyIdentifier;
   }
}
