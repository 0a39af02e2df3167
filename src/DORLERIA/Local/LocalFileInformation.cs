using System;
using System.IO;
using System.Linq;

namespace DORLERIA.Local
{
    /// <summary>
    /// A file or directory of the local disk, by its full path.
    /// </summary>
    public class LocalFileInformation
    {
        public string LocalPath { get; }

        public bool Exists => Directory.Exists(LocalPath) || File.Exists(LocalPath);

        public Uri GetURI() => new Uri(LocalPath);

        public LocalFileInformation(string path)
        {
            LocalPath = Path.GetFullPath(path);
        }

        /// <summary>
        /// The volume is the mounted drive with the longest root that contains the path.
        /// </summary>
        public LocalVolumeInformation GetVolumeInformation()
        {
            var drive = DriveInfo.GetDrives()
                .Where(d => LocalPath.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .First();

            var format = drive.DriveFormat;

            return new LocalVolumeInformation
            {
                FileSystemName = format,
                VolumeName = drive.VolumeLabel,
                // FAT volumes keep write times to two seconds only.
                SupportsExactTimes = !format.Contains("fat", StringComparison.OrdinalIgnoreCase) && format != "msdos",
                MountPoint = drive.RootDirectory.FullName,
                RelativePath = Path.GetRelativePath(drive.RootDirectory.FullName, LocalPath),
            };
        }
    }
}
