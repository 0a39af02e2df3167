/*
 * Holds the media type string that marks host verification content.
 */
namespace Security.P4989
{
    public static class P4989HostVerificationSettings
    {
        public const string ApplicationContentType = "application/vnd.altatro.hvp";
    }
}
