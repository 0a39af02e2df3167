/*
 * Moves bytes between the engine and the native virtual machine for one connection: a write sends
 * the whole command in one call, and a read gathers chunks into a memory stream.
 */
using System;
using System.IO;
using System.Net.Sockets;
using SQL2DB.DataTypes;
using SQL2DB.Exceptions;
using SQL2DB.Interop;

namespace SQL2DB.Engine.Implementation;

/// <summary>
/// Complete.
/// </summary>
internal abstract class InProcessEngine13VDB : InProcessEngine12Mount
{
    protected override void WriteLowLevel(LogicalConnection lc, byte[] commandcode)
    {
        int rc = VirtualMachine.VdbWrite(ValidateLC(lc), commandcode, commandcode.Length);
        if (rc != 0)
        {
            throw new APIStatusException(rc, "VdbWrite");
        }
    }

    protected override Stream ReadLowLevel(LogicalConnection lc)
    {
        IntPtr handle = ValidateLC(lc);
        MemoryStream stream = new MemoryStream();

        byte[] buffer = new byte[ReadBufferSize];
        // Reads repeat until the native call reports zero or fewer bytes. Each chunk is at most
        // ReadBufferSize bytes, and any nonzero status throws.
        while (true)
        {
            int rc = VirtualMachine.VdbRead(handle, buffer, buffer.Length, out int read);
            if (rc != 0)
            {
                throw new APIStatusException(rc, "VdbRead");
            }
            if (read <= 0)
            {
                break;
            }
            stream.Write(buffer, 0, read);
        }
        // The stream is rewound so the caller reads the collected data from the start.
        stream.Position = 0;
        return stream;
    }

    private IntPtr ValidateLC(LogicalConnection lc)
    {
        // The cast throws InvalidCastException for a connection of another type, and a null
        // connection gives a NullReferenceException.
        return ((VdbLogicalConnection)lc).Handle;
    }
}
