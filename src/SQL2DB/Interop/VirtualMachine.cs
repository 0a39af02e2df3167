/*
 * Cdecl entry points into libdb.dll, each returning an int. VdbOpen hands back an nint handle
 * through its out parameter, and VdbClose, VdbWrite and VdbRead take that handle as their first
 * argument, so VdbOpen has to run before them.
 */
using System;
using System.Runtime.InteropServices;

namespace SQL2DB.Interop
{
    public static class VirtualMachine
    {
        [DllImport("libdb.dll", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int VdbOpen(out nint u);
        
        [DllImport("libdb.dll", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int VdbClose(nint u);

        [DllImport("libdb.dll", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int VdbWrite(nint u, byte[] buffer, int length);
        
        [DllImport("libdb.dll", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int VdbRead(nint u, byte[] buffer, int buflen, out int outlen);
        
        [DllImport("libdb.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int VdbSetTraceOption(string optname, int arg);

        [DllImport("libdb.dll", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int VdbGetGlobalCounters(int start, int count, int[] counters);

        [DllImport("libdb.dll", CallingConvention=global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int DbgSpoolerRead(byte[] buffer, int buflen);
    }
}
