/*
 * Locates the Visual C++ compiler under the directory named by VCINSTALLDIR and builds the path to
 * cl.exe for x64 or x86. Invalidate creates fresh Lazy values for the install directory and the
 * detection result. ValidateDetect picks a version folder under Tools\MSVC, stores it as Version,
 * and sets _toolpath and _kinddetected. GetExecutable starts detection over when the requested
 * kind differs from the last detected kind, then returns VisualStudioDirectory combined with
 * _toolpath.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Common;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Tools.SoftwareDetectors
{
    public class MicrosoftCppCompilerSoftwareDetector : WindowsSoftwareDetector, ISoftwareDetector
    {
        private string _version;
        private Lazy<bool> _detected;
        private object _kindrequested;
        private object _kinddetected;
        private Lazy<string> _vsinstalldir;
        private string _toolpath;

        public override string DisplayName => "Visual C++ Compiler";
        public override string Version => _version;
        public string VisualStudioDirectory => _vsinstalldir.Value;

        public string DefaultKind
        {
            get
            {
                return (Environment.Is64BitProcess) ? "x64" : "x86";
            }
        }

        public MicrosoftCppCompilerSoftwareDetector()
        {
            // The default kind follows the process bitness: "x64" in a 64-bit process, otherwise
            // "x86".
            _kindrequested = DefaultKind;
            Invalidate();
        }

        public override bool Detect() => _detected.Value;

        public override string GetExecutable(object kind)
        {
            _kindrequested = kind ?? DefaultKind;
            // The kinds are typed as object, so != compares references, and a kind with the same
            // text but a different instance also triggers Invalidate.
            if (_kindrequested != _kinddetected)
            {
                // Avoid having the same instance of SoftwareDetector return tools
                // for platform/processor combinations that were not intended.
                //
                Invalidate();
            }

            string file;
            if (_detected.Value)
            {
                // When VisualStudioDirectory is rooted, _toolpath is rooted too, and Path.Combine
                // then returns _toolpath unchanged.
                file = Path.Combine(VisualStudioDirectory, _toolpath);
            }
            else
            {
                throw new NotSupportedException("E2067-01: detector [" + GetType().Name + "] did not find an installation.");
            }
            return file;
        }

        private void Invalidate()
        {
            // Replacing both lazies makes the next access read VCINSTALLDIR again and rerun
            // detection for the current _kindrequested.
            _detected = new Lazy<bool>(ValidateDetect);
            _vsinstalldir = new Lazy<string>(ValidateInstallationDirectory);
        }

        private IEnumerable<string> EnumerateSearchPath()
        {
            // This is the only candidate. It is null when the variable is unset,
            // Directory.Exists(null) returns false, and ValidateInstallationDirectory then throws
            // E2241-05.
            yield return Environment.GetEnvironmentVariable("VCINSTALLDIR");
        }

        private string ValidateInstallationDirectory()
        {
            foreach (var dirname in EnumerateSearchPath())
            {
                if (Directory.Exists(dirname))
                {
                    return dirname;
                }
            }

            throw new NotSupportedException("E2241-05: VisualStudio installation directory not found.");
        }

        private bool ValidateDetect()
        {
            Log.Debug("M2067-04: detecting VisualStudio installation (VCINSTALLDIR) ...");

            var versionfound = false;
            // If this read throws, the Lazy<bool> caches the exception, so Detect rethrows it
            // instead of returning false.
            var installdir = VisualStudioDirectory;
            installdir = Path.Combine(installdir, "Tools\\MSVC");

            versionfound = false;
            // Folder names are compared as strings, in descending order. Given "14.29.30133" and
            // "14.38.33130", "14.38.33130" is tried first.
            foreach (var dirname in Directory.GetDirectories(installdir).OrderByDescending(e => e))
            {
                var name = Path.GetFileName(dirname);
                // IsMatch is not anchored, so any name containing digits, a dot, digits and a dot
                // qualifies.
                var rx = new Regex(@"(\d+)\.(\d+)\..*");

                if (rx.IsMatch(name))
                {
                    installdir = dirname;

                    // Record visual-studio version.
                    _version = name;
                    versionfound = true;
                    break;
                }
            }

            if (!versionfound)
            {
                throw new NotSupportedException("E2241-06: MSVC compiler was not found in " + installdir.Quote() + ".");
            }

            // Locate and/or validate the compiler for 'kind'.
            //
            var exists = false;

            if ("x64".Equals(_kindrequested))
            {
                _toolpath = Path.Combine(installdir, "bin\\HostX64\\x64\\cl.exe");
                // Existence is checked with the same combination GetExecutable returns.
                exists = File.Exists(Path.Combine(VisualStudioDirectory, _toolpath));
            }
            else
            {
                _toolpath = Path.Combine(installdir, "bin\\HostX86\\x86\\cl.exe");
                exists = File.Exists(Path.Combine(VisualStudioDirectory, _toolpath));
            }

            // This is recorded even when cl.exe is missing, so GetExecutable can tell whether a
            // later request needs a fresh detection.
            _kinddetected = _kindrequested;
            return exists;
        }
    }
}
