/*
 * Finds a folder holding msbuild.exe through the registry. It first looks for Visual Studio under
 * the 32-bit SxS\VS7 key, taking the highest numbered version value, and sets _path to that
 * installation's MSBuild\<version>\Bin folder. Otherwise it falls back to the .NETFramework
 * InstallRoot with a fixed version folder. Detect must run before GetExecutable, because only
 * Detect sets _path, and it returns false only when neither registry key exists.
 */
using Common;
using Microsoft.Win32;
using System;
using System.Linq;

namespace Tools.SoftwareDetectors
{
    public class MicrosoftDotNetFrameworkDetector : WindowsSoftwareDetector
    {
        private string _version;
        private string _path;

        public override string DisplayName => "Microsoft .NET Framework";
        public override string Version => _version;

        public override string ToString() => GetType().Name;

        public override bool Detect()
        {
          if (!DetectVisualStudioMsBuild())
          {
               var hklm = Registry.LocalMachine;
               hklm = hklm.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework");
               if (null == hklm)
               {
                    return false;
               }
               string installRoot = (string)hklm.GetValue("InstallRoot");
               
               string versionOverride = "v4.0.30319";
               hklm = hklm.OpenSubKey(versionOverride);
               _version = versionOverride;
               _path = System.IO.Path.Combine(installRoot, versionOverride);
          }

          // Reaching this point means one of the two registry paths has set _version and _path.
          return true;
        }

        /// <summary>
        /// Call Detect first: while _path is still null, Path.Combine throws ArgumentNullException.
        /// </summary>
        public string GetExecutable() => System.IO.Path.Combine(_path, "msbuild.exe");

        private bool DetectVisualStudioMsBuild()
        {
            // Look for Visual Studio installation and dig up MsBuild hidden in there.
            // HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\VisualStudio\SxS\VS7

            var hklm = Registry.LocalMachine;
            hklm = hklm.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\VisualStudio\SxS\VS7");
            if (null == hklm)
            {
                Trace("visual-studio is not installed.");
                return false;
            }

            // Discover visual studio installations by recency.
            //
            var candidates = new System.Collections.Generic.Dictionary<int, string>();

            // Probes the value names "1.0" through "99.0" and keeps each one that holds a string.
            for (int i = 1; i < 100; ++i)
            {
                if (hklm.GetValue($"{i}.0") is string str)
                {
                    candidates[i] = str;
                }
            }

            if (!candidates.Any())
            {
                // Returns false, so Detect reaches the framework fallback once the VS7 key
                // exists but is empty.
                Trace($"[{this?.ToString()}] VisualStudio installation was not found.");
                return false;
            }

            // Choose latest installation.
            //
            int key = candidates.Keys.Last();

            _version = $"{key}.0";

            string ver = $@"MSBuild\{_version}\Bin";
            _path = System.IO.Path.Combine(candidates[key], ver);
            return true;
        }
    }
}
