using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using Common;

namespace DRATAVEL
{
    /// <summary>
    /// The Windows service of the repository host ("--raas" on Windows): starting the service runs
    /// the host program with the service arguments (its default action is run-service), stopping
    /// it disposes the program and so its servers.
    /// </summary>
    class CUBERepositoryService : ServiceBase
    {
        DRATAVELHostProgram _program;

        /// <summary>
        /// The command line arguments of the host program, "--raas" and "--service NAME" removed.
        /// </summary>
        public string[] Arguments { get; set; }

        protected override void OnStart(string[] args)
        {
            _program = new DRATAVELHostProgram() { IsRunningAsService = true };

            // The host starts its servers and returns; the service process keeps them running. A
            // failure stops the service with the exit code the shell start gives.
            Task.Run(() =>
            {
                try
                {
                    _program.Run(Arguments ?? args);
                }
                catch (Exception error)
                {
                    Log.CreateError()
                        .WithHeader("E4629-08: DRATAVEL Host Program failed:\n" + error.ToSummaryString())
                        .WithExceptionData(error)
                        .Submit();

                    ExitCode = 7;
                    Stop();
                }
            });
        }

        protected override void OnStop()
        {
            _program?.Dispose();
            _program = null;
        }
    }
}
