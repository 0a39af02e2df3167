/*
 * Carries the optional settings for a drive mapping; DriveMapping reads the workspace key and
 * provider from it and passes it whole to Connect.
 */
namespace DORLERIA.Shell.Data
{
    public class DriveMappingParameters
    {
        public string? MountPoint;
        public string? ShareName;
        public string? WorkspaceKey;
        public string? CollectionPath;
        public string? Provider;
    }
}
