/*
 * Cdecl import of VdbMemoryZero from libdb.dll, which takes a raw native pointer and an int
 * length.
 */
using System;
using System.Runtime.InteropServices;

namespace SQL2DB.Interop
{
    public static class NativeMemoryHelper
    {
        [DllImport("libdb.dll", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void VdbMemoryZero(nint buffer, int len);
    }
}
