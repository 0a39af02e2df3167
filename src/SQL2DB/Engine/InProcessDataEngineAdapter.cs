/*
 * In-process engine adapter that mounts a catalog from a files directory or a block device driver
 * and runs compiled commands against a virtual machine. Opening validates the settings, then
 * BeginConnect queues an internal mount whose completion queues an InitialMountEvent. Closing
 * optionally queues an unmount whose completion queues a FinalUnmountEvent. Caller-facing methods
 * such as SQL parsing, option setting and procedure lookup queue events and block until they are
 * processed. Trace flags are forwarded to the virtual machine when the engine first connects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Common;
using SQL2DB.BlockDevices;
using SQL2DB.BlockDevices.Data;
using SQL2DB.Diagnostics;
using SQL2DB.Engine.Implementation;
using SQL2DB.Exceptions;
using SQL2DB.Extensions;
using SQL2DB.Interfaces;
using SQL2DB.Interop;
using SQL2DB.Language;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Catalog;
using SQL2DB.Op.Options;
using SQL2DB.PhysicalSchema;

using InvalidOperationException = System.InvalidOperationException;

namespace SQL2DB.Engine
{
    using static InProcessEngine10Abstract;
    using static Engine00Abstract;

    internal sealed class InProcessDataEngineAdapter : InProcessEngine1Z, IInProcessDataEngineAdapter, ISQLParserEngineCallback
    {
        public override string FilesDirectory { get; set; }
        public override string CatalogName { get; set; }
        public string SchemaDLL { get; set; }
        public string LibraryDirectory { get; set; }
        public bool UnMountOnClose { get; set; }
        protected override bool IsInstallationSupported => true;

        public ProtectionParameters Protection { get; set; }

        /// <summary>
        /// SchemaDLL is passed to CatalogMount when connecting; this constructor gives it the value
        /// "default".
        /// </summary>
        public InProcessDataEngineAdapter()
        {
            SchemaDLL = "default";
        }

        /// <summary>
        /// Disposing just closes the engine.
        /// </summary>
        public void Dispose()
        {
            Close();
        }


        #region init

        /// <summary>
        /// The directory checks apply only when no block device driver is set; a catalog name is
        /// required in either case.
        /// </summary>
        protected override void ValidateBeforeOpen()
        {
            base.ValidateBeforeOpen();

            if (BlockDeviceDriver == null)
            {
                if (FilesDirectory == null)
                    throw new ArgumentException("E2124-08: data location (FilesDirectory) was not specified.");
                if (!Directory.Exists(FilesDirectory))
                    throw new System.IO.DirectoryNotFoundException(
                        "E4630-16: data location " + FilesDirectory.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " (FilesDirectory) does not exist.");
            }

            if (string.IsNullOrWhiteSpace(CatalogName))
                throw new System.ArgumentException("E2124-10: database name (CatalogName) required.");
        }


        /// <summary>
        /// Returns true when the connect step is complete; returns false when a mount has been
        /// queued, in which case completion arrives later as an InitialMountEvent carrying the
        /// mount's error, if any.
        /// </summary>
        protected override bool BeginConnect()
        {
            bool complete = true;
            LogicalConnection lc = null;
            ValidateEventProcessing(true);

            try
            {
                lc = this.AllocateConnection();

                // mount catalog if catalog name was provided
                if (CatalogName != null)
                {
                    {
                        // The container is built from the device driver, directory and protection
                        // settings, and the returned handle names the mapped directory for the
                        // mount operation.
                        var containerconfig = new BlockDeviceContainerParameters();
                        containerconfig.BlockDeviceDriver = BlockDeviceDriver;
                        containerconfig.FilesDirectory = FilesDirectory;
                        containerconfig.Protection = Protection;
                        var handle = BlockDeviceManager.MapDirectory(containerconfig);
                        Trace(Verbose, "M4336-17: using directory " + handle.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " at " + FilesDirectory.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
                        var op = CatalogMount.Create(handle, CatalogName, SchemaDLL);
                        ExecuteEvent e = CreateExecuteEvent(op, lc, true, true);
                        // Queues the follow-up event whether the mount succeeded or not; the event
                        // carries e.Error.
                        e.OnComplete += (_, _) => { QueueEvent(new InitialMountEvent(e.Error)); };
                        QueueEvent(e);
                        complete = false;
                        lc = null; // ownership transferred
                    }
                }
            }
            finally
            {
                // Reached when no mount was queued or an exception occurred before the hand-off,
                // so the allocated connection is not left open.
                if (lc != null)
                    lc.Release();
            }

            return complete;
        }

        /// <summary>
        /// Returns false when an unmount was queued, and completion then arrives as a
        /// FinalUnmountEvent; otherwise close may finish immediately.
        /// </summary>
        protected override bool BeginClose()
        {
            bool complete;

            // if the 'unmount' option is requested, the catalog is unmounted before close completes
            try
            {
                if (UnMountOnClose)
                {
                    {
                        Trace(Verbose, "M4295-02: close catalog unmounting ...");
                        var op = new CatalogUnMount(CatalogUnMountOption.Current);
                        // Internal, as only internal work may run while closing.
                        ExecuteEvent e = CreateExecuteEvent(op, null, true);
                        e.OnComplete += (_, _) => { QueueEvent(new FinalUnmountEvent()); };
                        QueueEvent(e);
                        complete = false;
                    }
                }
                else
                {
                    Trace(Verbose, "M4295-01: close keeps catalog mounted.");
                    complete = true;
                }
            }
            catch (Exception ec)
            {
                // A failure while queuing the unmount is logged as a warning and close is reported
                // complete, so closing does not stall.
                Warning("W2124-15: SQL2DB failed to unmount catalog [" + ec?.GetType()?.Name + "]:", ec);
                complete = true;
            }

            return complete;
        }

        #endregion


        #region vdb communication

        /// <summary>
        /// Writes the command code, then reads the reply into the result. Any exception is stored
        /// in result.Error rather than thrown, so callers must check Error.
        /// </summary>
        protected sealed override EngineExecuteResult ExecuteWork(LogicalConnection lc, byte[] code)
        {
            var result = new EngineExecuteResult();

            try
            {
                WriteCommand(lc, code);
                ReadResult(lc, result);
            }
            catch (Exception ex)
            {
                result.Error = ex;
            }

            return result;
        }

        #endregion


        /// <summary>
        /// Queues a parse request and blocks until it is handled; WaitAndValidate returns the same
        /// event, whose Result holds the compiled codelet.
        /// </summary>
        public IDataEngineCodelet GenerateDynamicCode(IEnumerable<IParameterInfo> parameters, string sql, Parser.SQLParserOptions options)
        {
            var result = this.QueueEvent(new ParseSQLEvent(sql, parameters, options)).WaitAndValidate();
            return result.Result;
        }

        /// <summary>
        /// Looks up the procedure through a catalog action, taking the first name match; if there
        /// is none it throws ClientException with E_PROCEDURE_NOT_FOUND.
        /// </summary>
        public IDataEngineCodelet GetProcedureCodelet(string name)
        {
            IProcedure sp = null;
            ExecuteCatalogAction(catalog => { sp = catalog.Procedures.Where(p => p.MatchName(name)).FirstOrDefault(); });
            if (sp == null)
                throw new ClientException(DB_STATUS.E_PROCEDURE_NOT_FOUND, "E2125-06: stored procedure " + name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not found.");
            return new Parser.SQLParserResult(sp);
        }


        /// <summary>
        /// The option is applied as an execute event on the engine queue, and the call blocks until
        /// that event has been processed.
        /// </summary>
        public void SetOption(string name, string value)
        {
            ValidateEventProcessing(false);
            ExecuteEvent option = CreateExecuteEvent(OptionSet.Create(name, value));
            option = QueueEvent(option);
            option.WaitAndValidate();
        }

        /// <summary>
        /// Unlike SetOption, this goes straight to the virtual machine without passing through the
        /// event queue.
        /// </summary>
        public void SetTraceOption(string name, int value)
        {
            VirtualMachine.VdbSetTraceOption(name, value);
        }

        /// <summary>
        /// Maps engine trace flags to virtual machine trace options once, on first connect; the
        /// log-summary flag also turns on verbose.
        /// </summary>
        protected override void OnConnectingFirstTime()
        {
            base.OnConnectingFirstTime();

            if (Common.ClassTrace.IsTraceEnabled(typeof(EngineLogReaderTraceFlag)))
            {
                Trace(true, "M4474-13: VDB enabling debug log reader ...");
                LibraryLogReader.IsEnabled = true;
            }
            if (Common.ClassTrace.IsTraceEnabled(typeof(EngineVerboseTraceFlag)))
                VirtualMachine.VdbSetTraceOption("verbose", 1);
            if (Common.ClassTrace.IsTraceEnabled(typeof(EngineLogSummaryTraceFlag)))
            {
                VirtualMachine.VdbSetTraceOption("verbose", 1);
                VirtualMachine.VdbSetTraceOption("log-summary", 1);
            }
            if (Common.ClassTrace.IsTraceEnabled(typeof(EngineLocksTraceFlag)))
                VirtualMachine.VdbSetTraceOption("locks", 1);
            if (Common.ClassTrace.IsTraceEnabled(typeof(EngineTransactionTraceFlag)))
                VirtualMachine.VdbSetTraceOption("transaction", 1);
            if (Common.ClassTrace.IsTraceEnabled(typeof(EngineInstructionTraceFlag)))
                VirtualMachine.VdbSetTraceOption("instrace", 1);
        }

        /// <summary>
        /// Only the FilesDirectory variable is answered, matched case-insensitively; for any other
        /// name the value is left untouched.
        /// </summary>
        protected override void OnEnvironmentVariableRequested(object sender, SQLParserVariableEventArgs e)
        {
            if (e.VariableName.Equals("FilesDirectory", StringComparison.InvariantCultureIgnoreCase))
            {
                e.Value = FilesDirectory;
            }
        }
    }
}
