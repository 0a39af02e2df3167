/*
 * Runs the code-generation steps that produce engine sources. An external tool turns a model file
 * into headers, an embedded master.sql script is parsed and emitted as C source, a VM builder
 * writes its sources, and enumeration types from the sql2db.model assembly are written out as C#
 * files. Callers set SuctionToolLocation, ProjectDirectory and OutputDirectory first. The derived
 * source locations throw ArgumentException when ProjectDirectory is null. Each step is a separate
 * public method, and none of them calls another.
 */
namespace SQL2DB.Bootstrap;

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Common;

public class BootstrapProcedure {

    public string? SuctionToolLocation { get; set; }

    public string? ProjectDirectory { get; set; }

    public string? OutputDirectory { get; set; }

    /// <summary>
    /// Fallback root for the schema and VM generators, used only when OutputDirectory is null.
    /// </summary>
    public string LibrarySourceLocation {
        get {
            if (ProjectDirectory == null) {
                throw new ArgumentException("E4217-12: SQL2DB bootstrap procedure missing [ProjectDirectory].");
            }
            return Path.Combine(ProjectDirectory, "Source", "SQL2DB", "CursorLibrary");
        }
    }

    /// <summary>
    /// Enumeration files are always written here, even when OutputDirectory is set.
    /// </summary>
    public string EngineSourceLocation {
        get {
            if (ProjectDirectory == null) {
                throw new ArgumentException("E4217-12: SQL2DB bootstrap procedure missing [ProjectDirectory].");
            }
            return Path.Combine(ProjectDirectory, "Source", "SQL2DB", "PhysicalSchema");
        }
    }

    protected bool Verbose
        => Common.ClassTrace.IsTraceEnabled(typeof(BootstrapProcedure));

    public void GenerateHeaderFilesFromModel() {
        var runner = new Common.ProcessRunner();

        runner.WorkingDirectory = OutputDirectory;
        runner.FileName = SuctionToolLocation;
        // With tracing on, the arguments read -c <project> -oo -o <output> -v followed by the
        // relative model path. Without tracing, a single space takes the place of -v.
        runner.Arguments =
            "-c " + ProjectDirectory +
            " -oo -o " + OutputDirectory +
            (Verbose ? " -v " : " ") +
            Path.Combine(@"Source", @"SQL2DB", @"Model", @"vdb.model.suction.xml");
        runner.OnOutput += OnToolOutput;
        Common.Log.Debug(
            "M2460-02: SQL2DB bootstrap calling SUCTION to extract model code:\n- executable: {0}\n- arguments: {1}\n- working-directory: {2}",
            runner.FileName,
            runner.Arguments,
            runner.WorkingDirectory);
        runner.Start();
        // Blocks until the tool exits, and any non-zero exit code aborts with
        // CodeGenerationException.
        int code = runner.Wait();
        if (code != 0) {
            throw new Exceptions.CodeGenerationException($"E2460-03: SQL2DB bootstrap failed to [{nameof(GenerateHeaderFilesFromModel)}]" +
                $",  received exit code {code} from [suction].");
        } else {
            Common.Log.Information("M2460-03: SQL2DB bootstrap headers generated from model.");
        }
    }

    public void GenerateMasterSchemaSourceCode() {
        string sql;
        // The schema script ships as a resource of this assembly rather than as a file on disk.
        using (var rs = Common.RuntimeAssemblyExtensions.GetResourceStream(GetType().Assembly, "master.sql")) {
            sql = new StreamReader(rs).ReadToEnd();
        }
        var compiler = new Parser.SQLCompiler(null!);
        compiler.ParseSchema(sql);
        var g = new CodeGeneration.CCodeGenerator();
        g.OutputDirectory = OutputDirectory ?? Path.Combine(LibrarySourceLocation, "schema");
        Directory.CreateDirectory(g.OutputDirectory);
        g.FileName = "system_schema";
        g.ForInline = true;
        // Only the first schema of the parsed catalog is emitted. First throws
        // InvalidOperationException if the script declared no schema.
        g.Generate(compiler.Catalog.Schemas.First());
        Common.Log.Debug("U4206-02: generated master schema descriptor {0}.", g.SourceFileName.Quote());
    }

    public void GenerateVirtualMachineSourceCode() {
        var outdir = OutputDirectory ?? Path.Combine(LibrarySourceLocation, "generated");
        var builder = new CodeGeneration.VM.VmBuilder() {
            OutputDirectory = outdir
        };
        builder.GenerateVM();
    }

    public void GenerateEnumerations() {
        var typeset =
            (Activator.CreateInstance(
                Assembly.Load("sql2db.model").GetType("SQL2DB.Model.Configuration.EngineEnumerationsTypeSet")!)
                as Common.ITypeSet)!;

        // Files are written as each type is met, so a non-enum type stops the loop after the
        // earlier enums have already been written.
        foreach (var e in typeset.GetTypes()) {
            if (e.IsEnum) {
                GenerateEnumerationCSharp(e);
            }
            else {
                throw new NotSupportedException("E4218-02: only enumeration types are supported.");
            }
        }
    }

    private void OnToolOutput(object? sender, Common.ProcessRunnerDataEvent e) {
        if (Verbose)
            Common.Log.Debug("> {0}", e.Data);
        // Tool output is echoed only under tracing, but every line is marked handled either way.
        e.Handled = true;
    }

    private void GenerateEnumerationCSharp(Type enumtype) {
        string path = Path.Combine(EngineSourceLocation, enumtype.Name) + ".cs";
        using (var sw = new StreamWriter(path)) {
            sw.WriteLine($"// {enumtype.Name}.cs (generated)");
            sw.WriteLine($"// U4217-18: OriginalSource: {enumtype.AssemblyQualifiedName}");
            sw.WriteLine();
            sw.WriteLine($"namespace SQL2DB.PhysicalSchema");
            sw.WriteLine("{");
            sw.WriteLine($"\tpublic enum {enumtype.Name}");
            sw.WriteLine("\t{");
            foreach (var entname in enumtype.GetEnumNames()) {
                object? entval = Enum.Parse(enumtype, entname);
                // The D format writes the numeric value, so a member Red with value 2 becomes "Red
                // = 2,". Aliases that share a value are each written with that number.
                sw.WriteLine($"\t\t{entname} = {entval:D},");
            }
            sw.WriteLine("\t}");
            sw.WriteLine("}");
        }
        Common.Log.CreateDebug()
            .WithHeader("R4218-01: generated " + path + " ...").Submit();
    }

}
