/*
 * Passes the physical path to its base container and adds no members of its own.
 */
namespace SQL2DB.BlockDevices;

using Microsoft.Win32.SafeHandles;

internal class BDCS4225 : BlockDeviceContainer {

    public BDCS4225(string physicalpath) : base(physicalpath) { }

}
