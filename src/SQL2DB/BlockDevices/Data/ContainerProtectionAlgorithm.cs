/*
 * Protection algorithm choices; the only member is 1, so 0 names none.
 */
namespace SQL2DB.BlockDevices.Data
{
    public enum ContainerProtectionAlgorithm
    {
        P4248 = 1
    }
}
