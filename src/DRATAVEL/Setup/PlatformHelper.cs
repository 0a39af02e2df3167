/*
 * Static helpers for setup across platforms: detecting an elevated process, querying and
 * installing the repository as an operating-system service, quoting arguments for a command line,
 * and closing pooled HTTP connections to a URI. Installation builds a command line that reruns the
 * entry assembly with service options and hands it to the installer obtained from
 * ServiceInstallerFactory.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Common;
using Platform.Services;
using Platform.Services.Data;

using DRATAVEL.Setup.Data;
using DRATAVEL.Setup.Abstract;
using System.Runtime.InteropServices;

namespace DRATAVEL.Setup
{
   public class PlatformHelper
   {
      // ----------------------------------------------------------------
      [DllImport("libc", EntryPoint = "geteuid")] 
      private static extern uint geteuid();

      public static bool IsProcessElevated()
      {
         bool iv;

         var p = Environment.OSVersion.Platform;

         // PlatformID values below Unix are the Windows family (Win32S, Win32Windows, Win32NT,
         // WinCE), checked by Administrator role membership.
         if (p < PlatformID.Unix)
         {
            using (WindowsIdentity i = WindowsIdentity.GetCurrent())
            {
               WindowsPrincipal  principal = new WindowsPrincipal(i);
               iv = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
         }
         else if (Environment.OSVersion.Platform == PlatformID.Unix)
         {
            // An effective user id of 0 means the process runs as root.
            iv = 0 == geteuid();
         }
         else
         {
            // Any other platform value, such as MacOSX or Other, counts as elevated.
            iv = true;
         }
         return iv;
      }

      // ----------------------------------------------------------------
      public static ServiceStatus GetRepositoryServiceStatus(string servicename)
      {
         var _ = new ServiceInstallerFactory();
         return ServiceInstallerFactory.GetServiceInstaller().QueryStatus(servicename);
      }

      // ----------------------------------------------------------------
      public static void InstallRepositoryService(string servicename, string workingdirectory, string configfile = null, string displayname = null)
      {
         string s = Assembly.GetEntryAssembly().Location;
         
         if (!OperatingSystemDetector.IsUnix)
         {
            // On Windows the entry assembly path is switched to the executable, for example
            // "app.dll" becomes "app.exe".
            s = Path.ChangeExtension(s, ".exe");
         }
         // Each argument is quoted only when needed, so the service name "My Repo" becomes
         // "--service \"My Repo\"" while "Repo" stays bare.
         string c = $"{s} --raas --service {QuoteForCommandLine(servicename)} -d {QuoteForCommandLine(workingdirectory)}";

         if (null != configfile)
         {
            c = $"{c} -c {QuoteForCommandLine(configfile)}";
         }

         ServiceInstallerFactory.GetServiceInstaller().InstallService(c, servicename, displayname);
      }

      // ----------------------------------------------------------------
      public static string QuoteForCommandLine(string argument)
      {
         Regex r = new Regex(@"[\s""]");
         // Only text with whitespace or a double quote is changed, so a path like C:\dir is
         // returned as is.
         if (r.IsMatch(argument))
         {
            // Backslashes before a quote are doubled and the quote is escaped; then trailing
            // backslashes are doubled so the closing quote stays a delimiter, e.g. a"b c\ becomes
            // "a\"b c\\".
            argument = Regex.Replace(argument, @"(\\*)""", @"$1$1\""");
            argument = '"' + Regex.Replace(argument, @"(\\+)$", @"$1$1") + '"';
         }
         return argument;
      }

      // ----------------------------------------------------------------
      public static void CloseServicePointConnections(string uri)
      {
         ServicePoint p = ServicePointManager.FindServicePoint(uri, null);
         
         if (null != p)
         {
            // Closes the connections of the default connection group, named by the empty string;
            // nothing happens when no service point exists.
            p.CloseConnectionGroup(String.Empty);
         }
      }
   }



}
