using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Tools.SoftwareDetectors;
using System.Diagnostics;
using System.Collections.Specialized;
using Common;

namespace Tools.Build
{
    /// <summary>
    /// Represents and encapsulates the Microsoft Visual C compiler.
    /// </summary>
    // U2488-08: Create an object-oriented compiler executor for QUASADEX.
    // E2488-05: New work on NLOG appender standalone build.
    // U2539-04: New design for SQL2DB library build.
    // E2744-01: New platform settings for the VS C compiler on X64.
    class VisualCCompiler : CCompiler
    {
        private readonly Lazy<ISoftwareDetector> _detector;
        private readonly string _detectorargument;

        /// <summary>
        /// Gets the detector.
        /// </summary>
        /// <value>
        /// The detector.
        /// </value>
        protected ISoftwareDetector Detector { get { return _detector.Value; } }

        /// <summary>
        /// Gets the Visual Studio directory.
        /// </summary>
        public string VisualStudioDirectory { get { return Detector.GetProperty("VisualStudioDirectory") as string; } }

        /// <summary>
        /// Gets the name of the C compiler file.
        /// </summary>
        public override string CompilerFileName { get { return Detector.GetExecutable(_detectorargument); } }
        /// <summary>
        /// Gets the compiler's product.
        /// </summary>
        public override CCompilerProduct Product { get { return CCompilerProduct.MSVC; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="VisualCCompiler"/> class.
        /// </summary>
        public VisualCCompiler()
        {
            // On a 64-bit process the detector is asked for the x64 executable; otherwise a null
            // argument leaves the choice to the detector.
            _detectorargument = Environment.Is64BitProcess ? "x64" : null;
            // Detection is deferred until the first use of Detector, so constructing the compiler
            // never searches for an installation.
            _detector = new Lazy<ISoftwareDetector>(DetectCompiler);
        }

        /// <summary>
        /// Adjusts the process handling information.
        /// </summary>
        /// <param name="info">The information.</param>
        /// <exception cref="System.IO.FileNotFoundException">LIBDB visual studio installation did not find 'XXX'.</exception>
        protected override void AdjustProcessInfo(ProcessStartInfo info)
        {
            // The base adjustments run first, so info.FileName and info.Arguments hold the real
            // compiler call that the batch file below wraps.
            base.AdjustProcessInfo(info);

            // This is the BAT-file that set up the environment.
            string vcvarfilename = Path.Combine(VisualStudioDirectory, @"Auxiliary\Build", "vcvarsall.bat");
            // A missing vcvarsall.bat fails here, before any temporary file is written.
            if (!File.Exists(vcvarfilename))
                throw new FileNotFoundException("E2880-02: LIBDB visual studio installation did not find " + vcvarfilename.Quote() + ".");

            // PLATFORM: Bitness, C
            string bitness = Environment.Is64BitProcess ? "x64" : "x86";

            // T2880-07: VC -- adapt the vcvarfile invocation, cannot handle redirection.
            // The idea is to split the arguments. Provide them to the BAT file, run the environment setup and then CALL with the arguments.
            string batch_path;
            // GetTempFileName creates an empty .tmp file; the writer fills it, and it is renamed
            // to .bat afterwards because cmd only runs it as a batch file by that extension.
            using (StreamWriter writer = new StreamWriter(batch_path = Path.GetTempFileName()))
            {
                writer.WriteLine("REM U2488-08: Visual Studio C compiler environment setup for QUASADEX.");
                // vcvarsall.bat must be invoked with CALL, or control would not return to this
                // script and the compiler line would never run.
                writer.WriteLine("CALL " + vcvarfilename.QuoteHeavy() + " " + bitness);
                // Listing the environment after setup puts the variables that vcvarsall produced
                // into the captured output.
                writer.WriteLine("CALL SET");
                // The arguments are written unquoted, because they are already a complete command
                // line built by the base class.
                writer.WriteLine("CALL " + info.FileName.QuoteHeavy() + " " + info.Arguments);
            }
            // ChangeExtension only computes the new name; the .tmp file is moved onto it on the
            // next line and is not left behind.
            string new_path = Path.ChangeExtension(batch_path, ".bat");
            File.Move(batch_path, new_path);

            // Print the file.
            if (Verbose)
                using (StreamReader reader = new StreamReader(new_path))
                    Log.CreateDebug().WithHeader("M2880-01: command file " + new_path + " for visual C content:").WithData(reader.ReadToEnd()).Submit();

            // ADJUST: Modify the arguments.
            info.Arguments = "/c " + new_path.QuoteHeavy();
            // From here the process started is cmd, which runs the batch file, so the exit code
            // and output come from that script.
            info.FileName = "cmd";
        }

        /// <summary>
        /// Sets up the environment.
        /// </summary>
        /// <param name="vars">The vars.</param>
        protected override void SetupEnvironment(StringDictionary vars)
        {
        }

        /// <summary>
        /// Adds the include directories.
        /// </summary>
        /// <param name="argsb">The argsb.</param>
        protected override void AddIncludeDirectories(StringBuilder argsb)
        {
            // Each switch goes on its own line of the builder; the base class decides how those
            // lines become the command line.
            foreach (string dir in IncludeDirectories)
                argsb.AppendLine("/I" + dir);
        }

        /// <summary>
        /// Adds the defines.
        /// </summary>
        /// <param name="argsb">The argsb.</param>
        protected override void AddDefines(StringBuilder argsb)
        {
            // A null value gives a bare /DNAME; otherwise /DNAME=VALUE, for example Key "N", Value
            // "3" gives /DN=3.
            foreach (KeyValuePair<string, string> pair in Defines)
                if (pair.Value == null)
                    argsb.AppendLine("/D" + pair.Key);
                else
                    argsb.AppendLine("/D" + pair.Key + "=" + pair.Value);

            // T2488-13: Add the well-known defines.
            argsb.AppendLine("/DWIN32");
            argsb.AppendLine("/DWINDOWS");

            // ADJUST: Linker differences.
            if (SharedObject)
                argsb.AppendLine("/LD");
            else
                argsb.AppendLine("/MT");

            // Debug builds get DEBUG and /Zi debug information; release builds get /O2 and /Gy in
            // their place.
            if (DebugBuild)
            {
                argsb.AppendLine("/DDEBUG");
                argsb.AppendLine("/Zi");
            }
            else
            {
                argsb.AppendLine("/O2");
                argsb.AppendLine("/Gy");
            }
        }

        /// <summary>
        /// Add the libraries.
        /// </summary>
        protected override void AddLibraries(StringBuilder argsb)
        {
            // SystemLibraries may be null and is then skipped; each entry is passed on exactly as
            // it stands.
            if (SystemLibraries != null)
                foreach (string lib in SystemLibraries)
                    argsb.AppendLine(lib);

            // Every library directory is emitted with its own /link prefix, one per directory.
            foreach (string libd in LibraryDirectories)
                argsb.AppendLine("/link /LIBPATH:" + libd);
        }

        /// <summary>
        /// Add the output file argument.
        /// </summary>
        protected override void AddOutputFile(StringBuilder argsb)
        {
            // /Fe is written with no space before OutputFile, as cl expects.
            argsb.AppendLine("/Fe" + OutputFile);
        }

        /// <summary>
        /// This detects the compiler to be used.
        /// </summary>
        /// <returns></returns>
        private ISoftwareDetector DetectCompiler()
        {
            // GetExecutable is called once here so the detector locates the executable as soon as
            // Detector is first used.
            ISoftwareDetector detector = new CppCompilerDetectorFactory().GetCompiler();
            detector.GetExecutable(_detectorargument);
            return detector;
        }
    }
}
