/*
 * Pools native connection handles for the in-process engine. AllocateConnection reuses an idle
 * handle or opens a new one, and ReleaseConnection puts the handle back in the idle queue, both
 * under one lock. Once the engine reaches the closing-not-mounted state, a queued event closes the
 * idle handles and moves to Closed. UseCatalog sends a catalog-open command built from the mapped
 * block device directory and the catalog name.
 */
using System;
using System.Collections.Generic;
using SQL2DB.BlockDevices.Data;
using SQL2DB.Diagnostics;
using SQL2DB.Exceptions;
using SQL2DB.Interop;
using SQL2DB.Op;
using SQL2DB.Op.Catalog;

namespace SQL2DB.Engine.Implementation;

/// <summary>
/// Complete.
/// </summary>
internal abstract class InProcessEngine11Handles : InProcessEngine10Abstract
{
    /// <summary>
    /// Guards both the idle handle queue and the active connection set.
    /// </summary>
    private readonly object _conlock;
    private readonly Queue<IntPtr> _idleconnections;
    /// <summary>
    /// Holds connections that were handed out and not yet released; CloseIdleConnections does not
    /// close these.
    /// </summary>
    private readonly HashSet<LogicalConnection> _activeconnections;

    protected InProcessEngine11Handles()
    {
        _idleconnections = new Queue<IntPtr>();
        _activeconnections = new HashSet<LogicalConnection>();
        _conlock = new object();

        AddHandler<CloseConnectionsEvent>(ProcessConnectionsClosed);
    }

    protected override void OnStateChanged(StateBase sold, StateBase snew)
    {
        base.OnStateChanged(sold, snew);

        // Closing is queued as an event rather than done inline, so it runs through the event
        // handler after the state change completes.
        if (snew is Engine00Abstract.ClosingNotMounted)
        {
            QueueEvent(new CloseConnectionsEvent());
        }
    }

    private void ProcessConnectionsClosed(CloseConnectionsEvent e)
    {
        // The state is checked again because it may have changed between queueing and handling; in
        // any other state the event is reported as unhandled.
        if (State is Engine00Abstract.ClosingNotMounted)
        {
            CloseIdleConnections();
            SetState(new Engine00Abstract.Closed());
            return;
        }
        ReportUnhandledEvent(e);
    }

    protected sealed override LogicalConnection AllocateConnection()
    {
        LogicalConnection lc;
        lock (_conlock)
        {
            // Idle handles are reused first. A reused handle gets a new wrapper without
            // CatalogPending set, unlike one opened by CreateNewConnection.
            if (0 < _idleconnections.Count)
            {
                IntPtr vdbhandle = _idleconnections.Dequeue();
                lc = new VdbLogicalConnection(this, vdbhandle);
            }
            else 
            {
                // Once closing has begun, no new native handle is opened, but idle handles can
                // still be reused.
                if (State is Engine00Abstract.Closing)
                {
                    throw new InvalidOperationException("E2851-09: VDB cannot create new connection in state [" + State + "].");
                }
                else
                {
                    lc = CreateNewConnection();
                }
            }
            _activeconnections.Add(lc);
        }
        return lc;
    }

    protected sealed override LogicalConnection ValidateConnection(object argument)
    {
        if (argument is LogicalConnection lc)
        {
            return lc;
        }
        // Null means no connection was given and is passed through; any other object that is not a
        // connection is rejected.
        if (null != argument)
        {
            throw new ArgumentException("E4410-06: connection argument not accepted.");
        }
        return null;
    }

    protected sealed override void ReleaseConnection(LogicalConnection argument)
    {
        lock (_conlock)
        {
            if (argument is VdbLogicalConnection lc)
            {
                _activeconnections.Remove(lc);

                // A zero handle means this wrapper was already released, because Release zeroes it
                // after this call returns.
                if (lc.Handle != IntPtr.Zero)
                {
                    if (_idleconnections.Contains(lc.Handle))
                    {
                        // A handle already in the idle queue fails the runtime check, which logs
                        // and throws before the duplicate can be queued.
                        Diagnostics.RuntimeChecking.Check(false, "E4414-18: handle was already closed.");
                    }
                    _idleconnections.Enqueue(lc.Handle);
                    return;
                }
                Warning("W2124-21: SQL2DB handle [" + lc + "] was released more than once.");
                return;
            }
            Warning("W4410-07: logical connection argument [" + argument + "] was not accepted.");
        }
    }

    private void CloseIdleConnections()
    {
        IntPtr[] idleconnections;
        lock (_conlock)
        {
            // The queue is copied and cleared inside the lock and the native closes run outside
            // it, so allocation and release are not held up while handles close.
            idleconnections = _idleconnections.ToArray();
            _idleconnections.Clear();
        }
        foreach (IntPtr handle in idleconnections)
        {
            VirtualMachine.VdbClose(handle);
        }
    }
    
    protected sealed override void UseCatalog(LogicalConnection lc)
    {
        EngineExecuteResult eresult = new EngineExecuteResult();
        BlockDeviceContainerParameters useparameters = new BlockDeviceContainerParameters();
        useparameters.BlockDeviceDriver = BlockDeviceDriver;
        useparameters.FilesDirectory = FilesDirectory;
        Instruction[] commands = CatalogOpen.Create(
            BlockDeviceManager.MapDirectory(useparameters),
            CatalogName
        );
        // The command is written and its result read on the same connection, in that order.
        WriteCommand(lc, ConvertToCommandCode(commands));
        ReadResult(lc, eresult);
    }

    private LogicalConnection CreateNewConnection()
    {
        LogicalConnection lc;
        try
        {
            IntPtr handle;
            int vdbrc = VirtualMachine.VdbOpen(out handle);
            // Any nonzero status from VdbOpen is raised as an API status exception naming the
            // call.
            if (vdbrc != 0)
            {
                throw new APIStatusException(vdbrc, "VdbOpen");
            }
            lc = new VdbLogicalConnection(this, handle);
            // A fresh connection opened while the engine is open or waiting for schema is marked
            // to use the catalog first, but only if a catalog name is set.
            if (State is Engine00Abstract.Opened || State is Engine00Abstract.SchemaWait)
            {
                if (null != CatalogName)
                {
                    lc.CatalogPending = true;
                }
            }
        }
        catch (DllNotFoundException innerex)
        {
            // A missing native library surfaces as a library-unavailable exception, with the load
            // failure kept as the inner exception.
            throw new DatabaseLibraryUnavailableException("E5113-11: database library unavailable.", innerex);
        }
        return lc;
    }
}
