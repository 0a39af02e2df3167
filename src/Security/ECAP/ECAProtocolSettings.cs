/*
 * Holds one fixed byte array, derived once at type initialization from a constant string.
 */
namespace Security.ECAP
{
    internal static class ECAProtocolSettings
    {
        public static readonly byte[] AuthenticationProtectionTweak = Common.StringExtensions.ToSHA256("quasadex:ECAP:1733");
    }
}
