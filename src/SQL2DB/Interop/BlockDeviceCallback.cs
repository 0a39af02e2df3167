/*
 * Managed signatures for a native block-device layer: two StdCall delegate types for the setup and
 * I/O callbacks, and a Cdecl import from libdb.dll that registers both as raw function pointers.
 */
using System;
using System.Runtime.InteropServices;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Interop
{
    public static class BlockDeviceCallback
    {
        [UnmanagedFunctionPointer(global::System.Runtime.InteropServices.CallingConvention.StdCall)]
        public delegate DB_STATUS BD_CALLBACK_IO(BD_CALLBACK_ACTION actioncode, int handle, long lba, nint buffer, int length);
        
        [UnmanagedFunctionPointer(global::System.Runtime.InteropServices.CallingConvention.StdCall)]
        public delegate DB_STATUS BD_CALLBACK_SETUP(BD_CALLBACK_ACTION actioncode, string filename, int characteristic, ref int handle, ref long filesize);
    }

    public static class BlockDeviceConfiguration
    {
        [DllImport("libdb.dll", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern DB_STATUS BdCSharpSetCallback(nint setup, nint io);
    }
}
