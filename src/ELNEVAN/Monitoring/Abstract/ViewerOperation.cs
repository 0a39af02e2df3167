/*
 * Base for contingent viewer operations. A subclass implements Run, and callers await Start. The
 * subclass reports the outcome through SetComplete, which stores the error (null on success) and
 * raises Completed. Results collects output objects and Request holds the viewer request.
 * ContingentManager always refers to the shared ELNEVANContingentManager instance.
 * ConvertToStatusResult turns a contingent entry into a status row.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;

using Common;

using ELNEVAN.Monitoring.Data;
using ELNEVAN.Monitoring.Serialization;

using QUASADEX.Commands.Errors;
using System.Security.Cryptography.X509Certificates;

namespace ELNEVAN.Monitoring.Abstract
{
    internal abstract class ViewerOperation
    {
        public event EventHandler? Completed;

        public ViewerOperation()
        {
            this.Results = new List<object>();
        }

        public override string ToString()
        {
            return this.GetType().Name;
        }

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition) Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        protected abstract Task Run();

        public X509Certificate2? Credential { get; }

        // flow control
        public async Task Start()
        { 
            // Start only awaits Run and does not call SetComplete, so Completed is raised only if
            // Run calls it.
            await this.Run();
        }

        protected void SetComplete(Exception? error)
        {
            this.Error = error;
            // The error is stored before the event fires, so handlers see it; the event arguments
            // passed are null.
            this.Completed?.Invoke(this, null!);
        }

        public Exception? Error { get; private set; }

        public ELNEVANContingentManager ContingentManager => ELNEVANContingentManager.Instance;

        public ViewerRequest Request { get; set; }

        public List<object> Results { get; }

        /// <summary>
        /// IsSimulator is true when the manifest has a simulator configuration, and Actions is
        /// fixed to "Properties". IsRunning and IsConnected stay false. The ! operators only
        /// silence nullable warnings, so a null Manifest still throws.
        /// </summary>
        protected ContingentStatusResult ConvertToStatusResult(IContingentEntry entry) => new ContingentStatusResult
        {
            ContingentName = entry.ContingentName!,
            IsSimulator = entry.Manifest!.SimulatorConfiguration != null,
            DisplayName = entry.Manifest.DisplayName,
            Actions = "Properties",
        };
    }
}
