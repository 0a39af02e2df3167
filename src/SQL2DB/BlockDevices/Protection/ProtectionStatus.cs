/*
 * Protection states; Unspecified is 0 by position and Initial is 1.
 */
namespace SQL2DB.BlockDevices.Protection
{
    public enum ProtectionStatus
    {
        Unspecified,
        Initial
    };
}
