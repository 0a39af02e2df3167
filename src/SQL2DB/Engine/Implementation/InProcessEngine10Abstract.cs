/*
 * Base of the in-process engine layers. It holds the block device driver name and exposes the
 * shared BlockDeviceManager instance. It also defines the events for initial mount, final unmount
 * and closing connections, and a logical connection that wraps a native handle.
 */
using System;
using System.Net.Sockets;
using SQL2DB.BlockDevices;
using SQL2DB.BlockDevices.Data;
using Common;
using SQL2DB.Diagnostics;
using SQL2DB.Exceptions;
using SQL2DB.Interfaces;
using SQL2DB.Interop;
using SQL2DB.LogicalSchema;
using SQL2DB.Op;
using SQL2DB.Op.Catalog;

namespace SQL2DB.Engine.Implementation;

/// <summary>
/// Complete.
/// </summary>
internal abstract class InProcessEngine10Abstract : Engine0Z 
{
    public string BlockDeviceDriver { get; set; }

    public BlockDeviceManager BlockDeviceManager
    {
        get { return BlockDeviceManager.Instance; }
    }

    protected class InitialMountEvent : EngineEvent
    {
        public readonly Exception Error;

        public InitialMountEvent(Exception error)
        {
            Error = error;
        }
    }

    protected class FinalUnmountEvent : EngineEvent
    {
        public FinalUnmountEvent()
        {
        }
    }

    protected class CloseConnectionsEvent : EngineEvent
    {
        public CloseConnectionsEvent()
        {
        }
    }

    protected class VdbLogicalConnection : LogicalConnection
    {
        private readonly InProcessEngine10Abstract _parent;

        public IntPtr Handle { get; private set; }

        public VdbLogicalConnection(InProcessEngine10Abstract parent, IntPtr handle)
        {
            // A parent is required because Release hands the connection back to it.
            _parent = (parent ?? throw new ArgumentNullException());
            Handle = handle;
        }

        public override string ToString()
        {
            // The handle is shown in hexadecimal with at least eight digits, which is the form
            // trace messages use.
            return "VDB(" + Handle.ToString("X8") + ")";
        }

        public override void Release()
        {
            _parent.ReleaseConnection(this);
            // The handle is zeroed after the parent has handled the release, so the parent can
            // spot a second Release as a repeat.
            Handle = IntPtr.Zero;
        }
    }
}
