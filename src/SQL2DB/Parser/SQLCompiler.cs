/*
 * Compiles SQL text into virtual machine code against a schema catalog, and also offers parse-only
 * entry points for testing. The catalog is built lazily. ParseSchema stores the schema text, and
 * the first Catalog read parses it under a lock, or yields an empty Catalog when no text was
 * given. GenerateDynamicCode tokenizes a statement, parses it against the catalog with the
 * caller's parameters, and hands the syntax object to the VM code generator. It then returns the
 * command code and listing in a SQLParserResult. Parser errors are logged and rethrown with their
 * stack trace preserved.
 */
using Common;
using SQL2DB.CodeGeneration;
using SQL2DB.Exceptions;
using SQL2DB.Extensions;
using SQL2DB.Interfaces;
using SQL2DB.Language;
using SQL2DB.Language.Schemas;
using SQL2DB.LogicalSchema;
using SQL2DB.Tokens;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SQL2DB.Parser
{
 [IncludeType(typeof(SQL2DB.Op.InstructionSet))]
 public class SQLCompiler : ISQLCompiler
 {
   /// <summary>
   /// The Lazy is replaced, not reset, whenever the schema text changes, and it is guarded by Lock.
   /// </summary>
   private Lazy<ICatalog> _catalog;
   private string _schemasql;

   public ICatalog Catalog
   {
     get { return GetCatalog(); }
   }

   private ISQLParserEngineCallback Engine { get; }
   public string FileName { get; set; }
   private object Lock { get; }
   public string OutputDirectory { get; set; }

   public SQLCompiler(object engine = null)
   {
     Lock = new object();

     Engine = engine as ISQLParserEngineCallback;
     // A null engine is accepted and leaves Engine null, but a non-null engine must implement
     // ISQLParserEngineCallback.
     if (Engine == null & engine != null)
       throw new System.ArgumentException("E2124-15: expected engine with [ISQLParserEngineCallback] interface.");

     // This sets up the first Lazy with no schema text, so Catalog returns an empty Catalog until
     // ParseSchema is called.
     InvalidateCatalog();
   }

   public override string ToString()
   {
     return GetType().Name + "(" + GetHashCode().ToString("X8") + ")";
   }

   protected bool ShowVerbose
   {
     get { return ClassTrace.IsTraceEnabled(typeof(Diagnostics.SQLCompilerVerboseTraceFlag)); }
   }

   protected bool ShowListing
   {
     get { return ClassTrace.IsTraceEnabled(typeof(Diagnostics.SQLCompilerListingTraceFlag)); }
   }

   protected bool ShowWarnings
   {
     get { return ShowVerbose || ClassTrace.IsTraceEnabled(typeof(Diagnostics.SQLCompilerWarningsTraceFlag)); }
   }

   private void Trace(string message, params object[] data)
   {
   }

   /// <summary>
   /// Calls to this overload exist only in DEBUG builds, and in other builds the arguments are not
   /// evaluated either.
   /// </summary>
   [Conditional("DEBUG")]
   private void Trace(bool condition, string message, params object[] data)
   {
     if (condition)
       Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
   }

   private void Warning(bool condition, string message, params object[] data)
   {
     if (condition)
       Log.Create(LogSeverity.warning).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
   }

   private ICatalog GetCatalog()
   {
     ICatalog catalog;
     // Reading Value under the lock means ValidateCatalog runs while Lock is held, so a concurrent
     // InvalidateCatalog waits for the parse to finish.
     lock (Lock)
       catalog = _catalog.Value;
     return catalog;
   }

   private void InvalidateCatalog(string schemasql = null)
   {
     lock (Lock)
     {
       bool invalidate = false;
       // Strings compare by value. Calling ParseSchema twice with the same text keeps the already
       // parsed catalog, while passing null after some text reverts to an empty catalog.
       if (schemasql != _schemasql)
       {
         _schemasql = schemasql;
         invalidate = true;
       }
       // _catalog is null only on the constructor's call.
       if (invalidate || _catalog == null)
         _catalog = new Lazy<ICatalog>(ValidateCatalog);
     }
   }

   private ICatalog ValidateCatalog()
   {
     ICatalog result;
     string schemasql = _schemasql;
     if (schemasql != null)
     {
       SQLParserCore parser = new SQLParserCore(null, Engine);
       Tokenizer tokenizer = new Tokenizer(schemasql);
       // The compiler's FileName replaces the tokenizer's own file name only when FileName is set.
       tokenizer.FileName = FileName ?? tokenizer.FileName;

       try
       {
         result = parser.ParseCatalog(tokenizer);
         Trace("M4188-21: SQL catalog loaded with " + result.Schemas.Count() + " schemas.");
       }
       catch (ParserStatusException ex)
       {
         ProcessException(ex);
         throw ex.PreserveStackTrace();
       }
     }
     else
     {
       // With no schema text, the catalog is empty.
       result = new Catalog();
     }
     return result;
   }

   public void ParseSchema(string sql)
   {
     // Only the text is stored here, so schema syntax errors surface on the next Catalog read, not
     // in this call.
     InvalidateCatalog(sql);
   }

   /// <summary>
   /// Returns object created from the sqltext parameter
   /// This is intended for testing and debugging!
   /// </summary>
   /// <param name="sqltext"></param>
   /// <returns bucket="true"></returns>
   public object ParseSQLText(string sqltext)
   {
     // Parse uses the current catalog and no engine, and it logs parser errors before rethrowing
     // them.
     var result = Parse(new Tokenizer(sqltext));

     Trace("M4188-22: SQL parse returns [" + result + "]:",
       result.ToSQL(),
         BucketOperations.GetSelfAndDescendants(result).Select(e =>
           e.GetType().Name.PadRight(30) + " " + e.ToSQL()).ToSeparatorList("\n"));

     return result;
   }

   /// <summary>
   /// Returns object created from the filename parameter
   /// This is intended for testing and debugging!
   /// </summary>
   /// <param name="filename"></param>
   /// <returns bucket="true"></returns>
   public object ParseSQLFile(string filename)
   {
     string sqltext;
     // The whole file is read into memory before tokenizing.
     using (var sr = new StreamReader(filename))
     {
       sqltext = sr.ReadToEnd();
     }
     Tokenizer tokenizer = new Tokenizer(sqltext);
     tokenizer.FileName = filename;
     tokenizer.Verbose = false;

     try
     {
       return Parse(tokenizer);
     }
     catch (ParserStatusException ex)
     {
       ProcessException(ex);
       throw ex.PreserveStackTrace();
     }
   }

   public string GenerateCSourceCode(object bucket)
   {
     // Only Schema buckets are supported. The return value is the generated source file name, and
     // any other bucket throws NotImplementedException.
     if (bucket is Language.Schemas.Schema bschema)
     {
       CCodeGenerator cgen = new CCodeGenerator() { OutputDirectory = this.OutputDirectory };
       cgen.Generate(bschema);
       return cgen.SourceFileName;
     }
     else
     {
       throw new System.NotImplementedException();
     }
   }

   public IDataEngineCodelet GenerateDynamicCode(SQLCompilerParameters cgp)
   {
     // Null options fall back to the shared None instance, and null parameters fall back to an
     // empty array.
     var options = cgp.Options ?? SQLParserOptions.None;
     var queryparms = cgp.Parameters ?? new IParameterInfo[0];

     var result = new SQLParserResult()
     {
       SQLText = cgp.SQLText
     };
     Tokenizer tokenizer = new Tokenizer(cgp.SQLText, cgp.SourceFileURI);
     // Reading Catalog here triggers the deferred schema parse if it has not run yet.
     var parser = new SQLParserCore(Catalog, Engine);
     // Forwarding this event lets subscribers of the compiler answer the parser's variable
     // requests.
     parser.EnvironmentVariableRequested += OnEnvironmentVariableRequested;

     // Unbound Queries can contain both Constants and Parameters,
     // values shall be bound immediately...
     parser.SetParameters(queryparms);

     object syntaxobject;
     try
     {
       syntaxobject = parser.Parse(tokenizer);
     }
     catch (ParserStatusException ex)
     {
       // This is logged only when verbose or warning tracing is on, and the message includes the
       // source location when the exception carries one.
       Warning(ShowWarnings, "W4405-03: SQL parsing error [" + ex.GetType().Name + "]" + (ex.Location == null ? null : " at " + ex.Location) + ": " + ex.Message, ex, cgp.SQLText);
       throw ex.PreserveStackTrace();
     }

     result.SyntaxObject = syntaxobject;
     IVirtualMachineCodeGenerator vmgenp = new VirtualMachineCodeGenerator();
     // The same parameter list that was bound into the parser is passed to the code generator as
     // objects.
     IDataEngineCodelet codelet = vmgenp.Generate(syntaxobject, queryparms.Cast<object>().ToArray());

     result.CommandCode = codelet.CommandCode;
     result.Listing = codelet.Listing;

     // The SQL text and listing are logged only when the listing trace flag is enabled.
     if (ShowListing)
       Log.Create(LogSeverity.network).WithHeader("M4199-24: SQL parsing successful:").
       WithData(result.SQLText).WithData(result.Listing).WithStackTrace().Submit();

     return result;
   }

   public byte[] GenerateDynamicCode(IEnumerable<Op.Instruction> inslist)
   {
     // This encodes an already built instruction list directly, without any parsing.
     return new Interop.VmCodeWriter().Encode(inslist);
   }

   private void OnEnvironmentVariableRequested(object sender, SQLParserVariableEventArgs e)
   {
     // With no subscriber the request is left unanswered.
     if (EnvironmentVariableRequested != null)
       EnvironmentVariableRequested(sender, e);
   }

   public event SQLParserVariableEventHandler EnvironmentVariableRequested;

   private void ValidateOutputDirectory()
   {
     if (OutputDirectory == null || !Directory.Exists(OutputDirectory))
       throw new ParserStatusException(PhysicalSchema.DB_STATUS.E_OUTPUT_DIRECTORY_REQUIRED, "output directory is not set.");
   }

   private Bucket Parse(Tokenizer tokenizer)
   {
     try
     {
       // The parse runs without an engine. The cast throws InvalidCastException if the parser
       // returns something other than a Bucket.
       return (Bucket)new SQLParserCore(Catalog, null).Parse(tokenizer);
     }
     catch (ParserStatusException ex)
     {
       ProcessException(ex);
       throw ex.PreserveStackTrace();
     }
   }

   private void ProcessException(ParserStatusException ex)
   {
     SourceLocation location = ex.Location;
     // When a location is known, the message takes the file(line) prefix form.
     if (location != null)
       Trace($"{location.FileName}({location.LineNumber}): E4188-23: SQL parsing error: {ex.Message}");
     else
       Trace("E4188-20: SQL parsing error: " + ex.Message);
   }
 }
}
