/*
 * Compiles with GCC by writing gcc flags one per line into the command file: -I for include
 * directories, -D for defines plus fixed macros, switches for debug, optimization and shared
 * builds, -o for the output, and -L/-l for libraries. The gcc path is found lazily on the first
 * read of CompilerFileName by scanning PATH. That scan also records the gcc directory, which
 * SetupEnvironment then uses as the child's whole PATH, so CompilerFileName must be read first;
 * CCompiler.Compile does this in PrepareProcessInfo. Windows drive paths are rewritten into
 * /cygdrive form.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Specialized;

namespace Tools.Build
{
    class GnuCCompiler : CCompiler
    {
        private string _pathvar;
        private Lazy<string> _compilerpath;
        /// <summary>
        /// Matches a drive letter and colon only at the start of a path, such as "C:".
        /// </summary>
        private Regex _rx = new Regex(@"^(?<le>[a-zA-Z])\:");

        public override string CompilerFileName { get { return _compilerpath.Value; } }

        public bool IsRunningMono { get { return null != Type.GetType("Mono.Runtime"); } }

        public bool IsUnix { get { return Environment.OSVersion.Platform == PlatformID.Unix; } }

        public bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        public GnuCCompiler()
        {
            // Lazy defers the PATH search until first use, so a missing gcc fails then rather than
            // at construction.
            _compilerpath = new Lazy<string>(LocateCompiler);
        }

        protected override string GetArgumentsBefore()
        {
            return "gcc ";
        }

        protected override void AddOptions(StringBuilder argsb)
        {
            base.AddOptions(argsb);
            argsb.AppendLine("-Wno-multichar");
        }

        protected override void AddOutputFile(StringBuilder argsb)
        {
            if (!string.IsNullOrEmpty(OutputFile))
            {
                string outfilename = Path.GetFileName(OutputFile);
                string outfilepath = Path.GetDirectoryName(OutputFile);

                OutputFile = Path.Combine(outfilepath, outfilename);

                // For example, "C:\out\lib.so" is written as "-o/cygdrive/C/out/lib.so".
                argsb.AppendLine("-o" + ConvertPath(OutputFile));
            }
        }

        protected override void AddLibraries(StringBuilder argsb)
        {
            foreach (var libpath in LibraryDirectories)
            {
                argsb.AppendLine("-L" + libpath);
            }

            foreach (var libfile in SystemLibraries)
            {
                argsb.AppendLine("-l" + libfile);
            }
        }

        protected override void AddDefines(StringBuilder argsb)
        {
            foreach (var pair in Defines)
            {
                // A define added with a null value becomes a bare "-DKEY"; AddDefine("X", "1")
                // gives "-DX=1".
                if (null == pair.Value)
                {
                    argsb.AppendLine("-D" + pair.Key);
                }
                else
                {
                    argsb.AppendLine("-D" + pair.Key + "=" + pair.Value);
                }
            }

            // These three macros follow the caller's defines on every build.
            argsb.AppendLine("-DPOSIX");
            argsb.AppendLine("-DUSERMODE");
            argsb.AppendLine("-DGCC");

            if (DebugBuild)
            {
                argsb.AppendLine("-DDEBUG");
                argsb.AppendLine("-g");
            }
            else
            {
                argsb.AppendLine("-O2");
            }

            if (SharedObject)
            {
                argsb.AppendLine("--shared");
                argsb.AppendLine("-fPIC");
            }
        }

        protected override void AddIncludeDirectories(StringBuilder argsb)
        {
            foreach (var include in IncludeDirectories)
            {
                argsb.AppendLine("-I" + ConvertPath(include));
            }
        }

        protected override string ConvertPath(string path)
        {
            // Tracing "C:\src\a.c": the regex yields "/cygdrive/C\src\a.c", and the replace below
            // then gives "/cygdrive/C/src/a.c". The drive letter keeps its case.
            path = _rx.Replace(path, m =>
            {
                return "/cygdrive/" + m.Groups["le"].Value;
            });

            path = path.Replace("\\", "/");

            return path;
        }

        protected override void SetupEnvironment(StringDictionary vars)
        {
            // _pathvar is set only by LocateCompiler, so it is empty unless CompilerFileName was
            // read first.
            var path = _pathvar;
            if (string.IsNullOrEmpty(path))
            {
                path = string.Empty;
            }

            if (!vars.ContainsKey("PATH"))
            {
                vars.Add("PATH", string.Empty);
            }

            // Replaces the inherited PATH with only the gcc directory, so anything the child finds
            // through PATH must live there.
            vars["PATH"] = path;
        }

        private IEnumerable<string> GetSearchPath()
        {
            // Splits on the platform's PATH separator, so a Windows entry like "C:\bin" stays whole.
            return Environment.GetEnvironmentVariable("PATH").Split(new char[] { Path.PathSeparator });
        }

        private string LocateCompiler()
        {
            // Within each PATH directory, "gcc" is tried before "gcc.exe", and the first directory
            // in PATH order that holds either one wins.
            string[] compilernames = new string[] { "gcc", "gcc.exe" };

            string result = null;

            foreach (var dirname in GetSearchPath())
            {
                foreach (var filename in compilernames)
                {
                    var testpath = Path.Combine(dirname, filename);
                    if (File.Exists(testpath))
                    {
                        // Recorded for SetupEnvironment, which puts it into the compiler process's
                        // PATH.
                        _pathvar = dirname;
                        result = testpath;
                        break;
                    }
                }

                if (null != result)
                {
                    break;
                }
            }

            if (null == result)
            {
                // This throws inside the Lazy. With Lazy's default mode the exception is cached,
                // so every later CompilerFileName read throws it again.
                throw new Exception("E2069-04: unable to locate 'gcc'.");
            }

            Log.Debug("M2069-03: using GCC compiler @ {0}", result);
            return result;
        }

        public override CCompilerProduct Product => CCompilerProduct.GCC;
    }
}
