// Stand-in for the operating system's service manager (the Windows service control manager, or
// systemd), which these machines do not offer to the program. It keeps one small state file per
// service name (installed, display name, command line, startup mode, and the process it runs) in
// the folder "service-manager" under the user's local application data. StartService starts the
// installed command line as a child process whose output goes to "<name>.log" beside the state
// file; StopService ends that process. QueryStatus reports from the state file and the process
// table, so it tells the truth across processes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Common;
using Platform.Services.Data;
using Platform.Services.Diagnostics;

namespace Platform.Services
{
    public class StandInServiceInstaller : IServiceInstaller
    {
        public string AccountName { get; set; }
        public string Password { get; set; }
        public string[] ServiceDependencies { get; set; }
        public bool IsWindows => false;

        private static string StateDirectory
        {
            get
            {
                var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
                return Path.Combine(string.IsNullOrEmpty(root) ? Path.GetTempPath() : root, "service-manager");
            }
        }

        private static string GetStatePath(string servicename)
        {
            if (string.IsNullOrWhiteSpace(servicename) || servicename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException($"E4990-01: service name {servicename.Quote()} was not valid.");
            }
            return Path.Combine(StateDirectory, servicename + ".service");
        }

        private static bool Verbose => ClassTrace.IsTraceEnabled(typeof(ServiceInstallerVerboseTraceFlag));

        private static void Trace(string message)
        {
            if (Verbose)
            {
                Log.Create(LogSeverity.debug).WithHeader("[{0,-30}] {1}", nameof(StandInServiceInstaller), message).Submit();
            }
        }

        // State file: one "key=value" line each.

        private static Dictionary<string, string> ReadState(string servicename)
        {
            var path = GetStatePath(servicename);
            if (!File.Exists(path))
            {
                return null;
            }
            return File.ReadAllLines(path)
                       .Select(l => l.Split('=', 2))
                       .Where(p => p.Length == 2)
                       .ToDictionary(p => p[0], p => p[1]);
        }

        private static void WriteState(string servicename, Dictionary<string, string> state)
        {
            Directory.CreateDirectory(StateDirectory);
            File.WriteAllLines(GetStatePath(servicename), state.Select(p => p.Key + "=" + p.Value));
        }

        private static Dictionary<string, string> RequireState(string servicename)
        {
            return ReadState(servicename) ?? throw new InvalidOperationException($"E4990-02: service {servicename.Quote()} was not installed.");
        }

        /// <summary>The process recorded for the service, if it still runs (the start time guards against a reused id; each process derives it
        /// from the boot time anew, so it is compared to the second).</summary>
        private static Process FindProcess(Dictionary<string, string> state)
        {
            if (state == null || !state.TryGetValue("pid", out var pid) || !state.TryGetValue("started", out var started))
            {
                return null;
            }
            try
            {
                var process = Process.GetProcessById(int.Parse(pid));
                if (!process.HasExited && Math.Abs(process.StartTime.Ticks - long.Parse(started)) < TimeSpan.TicksPerSecond)
                {
                    return process;
                }
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            return null;
        }

        // IServiceInstaller

        public ServiceStatus QueryStatus(string servicename)
        {
            var state = ReadState(servicename);
            return new ServiceStatus
            {
                IsInstalled = state != null,
                IsRunning = FindProcess(state) != null,
            };
        }

        public void InstallService(string imagepath, string servicename, string displayname)
        {
            if (ReadState(servicename) != null)
            {
                throw new InvalidOperationException($"E4990-03: service {servicename.Quote()} was already installed.");
            }
            WriteState(servicename, new Dictionary<string, string>
            {
                ["name"] = servicename,
                ["display"] = displayname ?? servicename,
                ["command"] = imagepath,
                ["startup"] = StartupMode.Automatic.ToString(),
            });
            Trace($"M4990-04: service {servicename.Quote()} installed with {imagepath.Quote()}.");
        }

        public void UnInstallService(string servicename)
        {
            var state = RequireState(servicename);
            if (FindProcess(state) != null)
            {
                StopService(servicename);
            }
            File.Delete(GetStatePath(servicename));
            File.Delete(Path.ChangeExtension(GetStatePath(servicename), ".log"));
            Trace($"M4990-05: service {servicename.Quote()} removed.");
        }

        public void EnableService(string servicename, StartupMode serviceStartupMode)
        {
            var state = RequireState(servicename);
            state["startup"] = serviceStartupMode.ToString();
            WriteState(servicename, state);
        }

        public void StartService(string servicename)
        {
            var state = RequireState(servicename);
            if (FindProcess(state) != null)
            {
                throw new InvalidOperationException($"E4990-06: service {servicename.Quote()} was already running.");
            }
            if (state.TryGetValue("startup", out var startup) && startup == StartupMode.Disabled.ToString())
            {
                throw new InvalidOperationException($"E4990-07: service {servicename.Quote()} was disabled.");
            }

            var process = Process.Start(CreateStartInfo(state["command"], Path.ChangeExtension(GetStatePath(servicename), ".log")));
            state["pid"] = process.Id.ToString();
            state["started"] = process.StartTime.Ticks.ToString();
            WriteState(servicename, state);
            Trace($"M4990-08: service {servicename.Quote()} started as process {process.Id}.");
        }

        public void StopService(string servicename, double timeout = 20.0)
        {
            var state = RequireState(servicename);
            var process = FindProcess(state);
            if (process != null)
            {
                process.Kill(true);
                if (!process.WaitForExit(TimeSpan.FromSeconds(timeout)))
                {
                    throw new TimeoutException($"E4990-09: service {servicename.Quote()} did not stop within {timeout} seconds.");
                }
                Trace($"M4990-10: service {servicename.Quote()} (process {process.Id}) stopped.");
            }
            state.Remove("pid");
            state.Remove("started");
            WriteState(servicename, state);
        }

        /// <summary>
        /// The command line is an image followed by its arguments; an image that is a .NET assembly (.dll) runs
        /// through the dotnet host. On Unix a shell replaces itself with the command (so the recorded process is the
        /// service itself) and sends its output to the log file.
        /// </summary>
        private static ProcessStartInfo CreateStartInfo(string command, string logpath)
        {
            var image = SplitImage(command, out var arguments);
            if (image.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                arguments = QuoteArgument(image) + " " + arguments;
                image = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
            }
            var workdir = Path.GetDirectoryName(Path.GetFullPath(image)) is string d && Directory.Exists(d) ? d : Environment.CurrentDirectory;

            ProcessStartInfo info;
            if (OperatingSystemDetector.IsUnix)
            {
                info = new ProcessStartInfo("/bin/sh");
                info.ArgumentList.Add("-c");
                info.ArgumentList.Add("exec " + QuoteArgument(image) + " " + arguments + " </dev/null >>" + QuoteArgument(logpath) + " 2>&1");
            }
            else
            {
                info = new ProcessStartInfo(image, arguments) { CreateNoWindow = true };
            }
            info.UseShellExecute = false;
            info.WorkingDirectory = workdir;
            return info;
        }

        private static string SplitImage(string command, out string arguments)
        {
            command = command.Trim();
            int end;
            string image;
            if (command.StartsWith("\""))
            {
                end = command.IndexOf('"', 1);
                end = end < 0 ? command.Length : end + 1;
                image = command.Substring(1, Math.Max(0, end - 2));
            }
            else
            {
                end = command.IndexOf(' ');
                end = end < 0 ? command.Length : end;
                image = command.Substring(0, end);
            }
            arguments = command.Substring(end).Trim();
            return image;
        }

        private static string QuoteArgument(string argument) => "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
