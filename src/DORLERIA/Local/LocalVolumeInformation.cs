/*
 * Plain data record describing the volume that holds a local path; it has no behavior, and every
 * field starts at its default.
 */
using System;

using DORLERIA.Interfaces;


namespace DORLERIA.Local
{
    public class LocalVolumeInformation
    {
        public string FileSystemName;
        public string VolumeName;
        public bool SupportsExactTimes;

        public string  MountPoint;
        public string  RelativePath;
        public Guid  VolumeGuid;
    }
}
