using System;
using System.Collections.Generic;
using System.Text;
using Common;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Linq;
using System.Collections.Specialized;

namespace Tools.Build
{
    /// <summary>
    /// Common driver for native compilers: collects options, writes them to a command file and runs
    /// the tool from the working directory.
    /// </summary>
    public abstract class CCompiler
    {
        public const string MsBuildNamespaceURI = "http://schemas.microsoft.com/developer/msbuild/2003";
        private List<string> _systemlibraries = new List<string>();
        private Dictionary<string, string> _defines = new Dictionary<string, string>();
        private StreamWriter _logfile = null;
        private StringBuilder _logbuffer = new StringBuilder();
        private List<string> _librarypath = new List<string>();
        private bool _showoutput = false;

        protected CCompiler()
        {
            // Starts empty so the include loops never see null unless a caller sets it.
            IncludeDirectories = new string[0];
        }

        /// <summary>
        /// Creates a compiler appropriate for the current execution context. Under Windows,
        /// the Microsoft Visual C++ compiler will be used by default.
        /// </summary>

        public static CCompiler Create()
        {
            return ChooseCompiler();
        }

        /// <summary>
        /// Creates a compiler instance for a specific native build tool.
        /// </summary>

        public static CCompiler Create(CCompilerProduct what)
        {
            switch (what)
            {
                case CCompilerProduct.GCC:
                    return new GnuCCompiler()
                    {
                    };

                case CCompilerProduct.MSVC:
                    return new VisualCCompiler()
                    {
                    };

                default:
                    throw new NotSupportedException("E3335-12: unsupported compiler choice " + what.ToString().Quote() + ".");
            }
        }

        /// <summary>
        /// Specifies the directory where the source files live.
        /// </summary>

        public string SourceDirectory { get; set; }

        /// <summary>
        /// When set to 'true', attempts to produce additional information about the
        /// build process.
        /// </summary>

        public virtual bool Verbose { get; set; }

        /// <summary>
        /// Specifies the directory in which the build process should be conducted. 
        /// At the conclusion of a successful build, the compiler output file will
        /// be found here.
        /// </summary>

        public string WorkingDirectory { get; set; }

        public bool ShowOutput {
            get { return _showoutput || ClassTrace.IsTraceEnabled(typeof(CompilerOutputTraceFlag)); }
            set { _showoutput = value; }
        }

        protected virtual void Trace(string message, params object[] data)
        {
            if (Verbose)
            {
                Log.CreateDebug()
                    .WithHeader(message)
                    .WithData(data)
                    .Submit();
            }
        }

        /// <summary>
        /// Specifies the source files to compile.
        /// </summary>

        public string[] SourceFiles { get; set; }

        /// <summary>
        /// Reads the compilation options from a project file.
        /// </summary>

        public CCompiler WithProjectFile(string projectfile)
        {
            ApplyProjectFile(projectfile);
            return this;
        }

        /// <summary>
        /// Specifies the directories searched for include files.
        /// </summary>

        public string[] IncludeDirectories { get; set; }

        public void AddLibrarySearchPath(string libpath)
        {
            if (!_librarypath.Contains(libpath))
            {
                _librarypath.Add(libpath);
            }
        }

        public IEnumerable<string> LibraryDirectories => _librarypath;

        /// <summary>
        /// Lists the system libraries to link against.
        /// </summary>

        public IEnumerable<string> SystemLibraries => _systemlibraries;

        /// <summary>
        /// Indicates whether compilation is for a 64-bit platform.
        /// </summary>

        public bool Is64BitPlatform { get { return Environment.Is64BitProcess; } }

        /// <summary>
        /// Registers a system library such that it will be included in the linking
        /// phase at compilation.
        /// </summary>

        public void AddSystemLibrary(string libref)
        {
            if (!_systemlibraries.Contains(libref))
            {
                _systemlibraries.Add(libref);
            }
        }

        /// <summary>
        /// Adds a #define macro such that is will be defined at compilation.
        /// </summary>

        public void AddDefine(string key, string value = null)
        {
            // Dictionary.Add throws on a repeated key, so each macro may be defined only once.
            _defines.Add(key, value);
        }

        public IReadOnlyDictionary<string, string> Defines { get { return _defines; } }

        public string ExecutableName { get; set; }

        /// <summary>
        /// Indicates the path of the build output file. This may be a library
        /// on Linux or DLL on Windows, or an executable on either.
        /// </summary>

        public string OutputFile { get; set; }

        /// <summary>
        /// By default, this is set to false. Set this to true only when building
        /// a library file for use by another native software component.
        /// </summary>
        public bool SharedObject { get; set; }

        /// <summary>
        /// By default, this is set to false. Set this to true to include debug 
        /// information in the build output.
        /// </summary>
        public bool DebugBuild { get; set; }

        /// <summary>
        /// Option order is includes, defines, output, options, sources, then libraries; for GCC the
        /// libraries must follow the sources to resolve symbols.
        /// </summary>
        public string GenerateCommandFile()
        {
            StringBuilder argsb = new StringBuilder();

            AddIncludeDirectories(argsb);
            AddDefines(argsb);
            AddOutputFile(argsb);
            AddOptions(argsb);

            if (SourceFiles != null)
            {
                foreach (var file in SourceFiles)
                {
                    argsb.AppendLine(ConvertPath(file));
                }
            }

            AddLibraries(argsb);

            return argsb.ToString();
        }

        protected abstract void AddOutputFile(StringBuilder argsb);
        protected abstract void AddLibraries(StringBuilder argsb);
        protected abstract void AddDefines(StringBuilder argsb);
        protected abstract void AddIncludeDirectories(StringBuilder argsb);

        /// <summary>
        /// Starts the compilation process.
        /// </summary>

        public void Compile()
        {
            // Runs before PrepareProcessInfo, so a null WorkingDirectory is rejected here and the
            // temporary fallback there never applies.
            ValidateDirectories();

            try
            {
                using (var process = new Process())
                {
                    // Opened before anything can write output, because TraceOutput writes to it
                    // unconditionally.
                    _logfile = new StreamWriter(Path.Combine(WorkingDirectory, "compiler-log.txt"));

                    var info = process.StartInfo;

                    PrepareProcessInfo(info);

                    string commandfilename = "commandfile";
                    var content = GenerateCommandFile();

                    using (StreamWriter swriter = new StreamWriter(Path.Combine(WorkingDirectory, commandfilename)))
                    {
                        swriter.Write(content);
                    }

                    // The compiler reads its arguments from the file named after "@", which avoids
                    // command-line length limits.
                    info.Arguments = "@" + commandfilename;
                    SetupEnvironment(info.EnvironmentVariables);

                    AdjustProcessInfo(info);

                    Trace($"M2067-03: library {OutputFile.Quote()} compilation in {info.WorkingDirectory.Quote()}:"
                        , $"FileName: {info.FileName}\nArguments: {info.Arguments}\nWorkingDirectory: {info.WorkingDirectory}");

                    // Both streams are redirected and read asynchronously so neither pipe fills
                    // and stalls the compiler.
                    info.RedirectStandardError = true;
                    info.RedirectStandardOutput = true;
                    info.UseShellExecute = false;
                    process.OutputDataReceived += (sender, e) => { TraceOutput(e.Data); };
                    process.ErrorDataReceived += (sender, e) => { TraceOutput(e.Data); };
                    process.EnableRaisingEvents = true;

                    process.Start();

                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // This wait returns after the asynchronous readers have seen the end of both
                    // streams, so the log buffer is complete before it is reported.
                    process.WaitForExit();

                    if (process.ExitCode != 0)
                    {
                        Log.CreateError()
                            .WithEventCode(this, nameof(Compile))
                            .WithHeader("W2067-12: compilation [{0}] failed.", GetType().Name)
                            .WithData(_logbuffer)
                            .WithData(content)
                            .Submit();

                        throw new CodeGenerationException($"E2067-12: compiler [{this}] terminated with error(s).");
                    }

                    Log.CreateStatus()
                        .WithHeader($"M3342-05: library {OutputFile.Quote()} compilation successful:")
                        .WithData(_logbuffer)
                        .WithData(content)
                        .Submit();
                }
            }
            finally
            {
                // Object files are removed whether or not the build succeeded; the output file and
                // the command file remain.
                DeleteTemporaryFiles();
                if (null != _logfile)
                {
                    _logfile.Close();
                    _logfile = null;
                }
            }
        }

        public void CompileProject(string projectfile)
        {
            ApplyProjectFile(projectfile);
            Compile();
        }

        #region helpers

        private void ValidateDirectories()
        {
            if (string.IsNullOrWhiteSpace(WorkingDirectory) || !Directory.Exists(WorkingDirectory))
            {
                throw new CodeGenerationException("E2067-11: compiler requires 'WorkingDirectory'.");
            }
        }

        private static CCompiler ChooseCompiler()
        {
            CCompiler compiler;

            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                compiler = Create(CCompilerProduct.GCC);
            }
            else
            {
                compiler = Create(CCompilerProduct.MSVC);
            }

            return compiler;
        }

        protected virtual void PrepareProcessInfo(System.Diagnostics.ProcessStartInfo info)
        {
            if (null == WorkingDirectory)
            {
                // Gives each compilation a unique temporary folder when none is set.
                WorkingDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            }

            Directory.CreateDirectory(WorkingDirectory);

            info.FileName = CompilerFileName;
            info.WorkingDirectory = WorkingDirectory;

            // Falls back to TargetName, then to "BinaryOutput"; relative names are placed in the
            // working directory.
            if (OutputFile == null)
            {
                OutputFile = ExecutableName ?? "BinaryOutput";
            }

            if (!Path.IsPathRooted(OutputFile))
            {
                OutputFile = Path.Combine(WorkingDirectory, OutputFile);
            }
        }

        private void TraceOutput(string data)
        {
            if (ShowOutput)
            {
                Log.Debug("> {0}", data);
            }

            // Called from two output threads; the buffer and log file are shared between them.
            lock (_logbuffer)
            {
                _logbuffer.AppendLine(data);
                _logfile.WriteLine(data);
            }
        }

        private void DeleteTemporaryFiles()
        {
            string[] wildcards = new string[] { "*.obj", "*.exp" };

            if (null != WorkingDirectory)
            {
                foreach (var wildcard in wildcards)
                {
                    foreach (var file in Directory.GetFiles(WorkingDirectory, wildcard))
                    {
                        File.Delete(file);
                    }
                }
            }
        }

        private void ApplyProjectFile(string projectfile)
        {
            var doc = new XmlDocument();
            doc.Load(projectfile);

            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("z", MsBuildNamespaceURI);

            SourceDirectory = Path.GetDirectoryName(projectfile);

            // Only ClCompile items directly under the project's item groups count; their paths are
            // made relative to the project folder.
            var elements = doc.SelectNodes("/z:Project/z:ItemGroup/z:ClCompile", nsmgr).OfType<XmlElement>();
            var includes = elements.Select(e => e.GetAttribute("Include"));

            SourceFiles = includes.Select(s => Path.Combine(SourceDirectory, s)).ToArray();

            elements = doc.SelectNodes("//z:AdditionalIncludeDirectories", nsmgr).OfType<XmlElement>();
            // Only the first AdditionalIncludeDirectories element is used, and each entry
            // separated by ';' is resolved against the project folder.
            string additionalincludes = elements.Select(e => e.InnerText).FirstOrDefault();

            if (null != additionalincludes)
            {
                IncludeDirectories = additionalincludes.Split(';').Select(i => Path.Combine(SourceDirectory, i)).ToArray();
            }

            elements = doc.SelectNodes("//z:TargetName", nsmgr).OfType<XmlElement>();
            var targetname = elements.FirstOrDefault();

            if (null != targetname)
            {
                ExecutableName = targetname.InnerText;
            }
        }

        /// <summary>
        /// When overridden in a derived class, allows additional customization of the 
        /// ProcessStartInfo object used to create the native build process.
        /// </summary>
        protected virtual void AdjustProcessInfo(ProcessStartInfo info)
        {
        }

        protected virtual string GetArgumentsBefore() => string.Empty;

        protected virtual void AddOptions(StringBuilder argsb)
        {
        }

        protected virtual void SetupEnvironment(StringDictionary vars)
        {
        }

        /// <summary>
        /// When overridden in a derived class, converts the provided path into
        /// a format appropriate to the detected build tools.
        /// </summary>

        protected virtual string ConvertPath(string path)
        {
            return path;
        }

        #endregion

        public abstract string CompilerFileName { get; }
        public abstract CCompilerProduct Product { get; }
    }
}
