// Stand-in for the WinFSP file-system driver of DORLERIA (assembly "dorleria.winfsp"), which
// projects the workspace onto a Windows drive through the WinFSP kernel driver that these machines
// lack. WinFSPServiceManager loads it by assembly and type name and runs it on its worker thread.
// Here Run reports the mount point and the collections of the workspace it would show there,
// raises Started, and returns once Stop or UnMount is called; no drive appears.
using System;
using System.Linq;
using System.Threading;
using Common;
using DORLERIA;
using DORLERIA.Collections;
using DORLERIA.Interfaces;

namespace DORLERIA.Drivers.WinFSP
{
    public class DORLERIAWinFSPService : IFspProvider
    {
        private readonly ManualResetEventSlim _stopped = new ManualResetEventSlim(false);

        public ICollectionManager Collections { get; set; }

        public string MountPoint { get; set; }

        public string Prefix { get; set; }

        public event EventHandler Started;

        public int Run()
        {
            var names = Collections?.Entries.Select(e => e.PresentationPath.ToRootedPath()).ToArray() ?? new string[0];

            Log.Information("M4645-40: WinFSP stand-in serves drive {0} (no drive is created) over {1} collection(s): {2}", MountPoint.Quote(), names.Length, string.Join(", ", names));
            Started?.Invoke(this, EventArgs.Empty);

            _stopped.Wait();
            Log.Information("M4645-41: WinFSP stand-in drive {0} stopped.", MountPoint.Quote());
            return 0;
        }

        public void Stop() => _stopped.Set();

        public void UnMount() => _stopped.Set();

        public override string ToString() => GetType().Name + "(stand-in)";
    }
}
