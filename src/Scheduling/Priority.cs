/*
 * Ranks scheduling work with explicit numbers, from Highest at 0 to Lowest at 9999; the numbers
 * are sparse, so a new rank can sit between existing ones, such as 1000 and 1500, without
 * renumbering the others.
 */
namespace Scheduling
{
    public enum Priority
    {
        Highest = 0,
        DefectReport = 99,
        Network = 100,
        Adapter = 101,
        MessageOther = 103,
        CubeClientRequest = 104,
        MessageClient = 105,
        CubeProvider = 106,
        CubeAuthentication = 107,
        CubeTransvalidate = 108,
        PlatformSetup = 200,
        StorageRequest = 1000,
        ReplicationRequest = 1500,
        RequestRouting = 2000,
        Reporting = 3000,
        AuthenticationRequest = 4000,
        PackageRequest = 5000,
        ClientRequest = 6000,
        CacheRequest = 7000,
        Lowest = 9999,
    }
}
