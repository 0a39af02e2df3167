/*
 * Maps a drive through WinFSP. Connect builds a WinFSPServiceManager over the workspace, which
 * must be an ICollectionManager, sets its drive and share name, starts it and returns it as the
 * handle. Disconnect stops and disposes only handles of that type.
 */
using DORLERIA.Shell;
using DORLERIA.Shell.Data;
using DORLERIA.Shell.Drivers.WinFSP;
using System.Threading.Tasks;

namespace DORLERIA.Drivers.WinFSP;

class WinFSPMappingProvider : IDriveMappingProvider
{
    public string Name => "WinFSP";

    public async Task<object> Connect(IWorkspace workspace, DriveMappingParameters parameters)
    {
        var manager = new WinFSPServiceManager((ICollectionManager)workspace);
        manager.DriveLetter = parameters.MountPoint;
        manager.ShareName = parameters.ShareName;
        await manager.Start();
        return manager;
    }

    public async Task Disconnect(object handle)
    {
        if (handle is WinFSPServiceManager manager)
        {
            await manager.Stop();
            manager.Dispose();
        }
    }
}
