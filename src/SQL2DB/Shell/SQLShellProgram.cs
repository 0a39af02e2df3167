/*
 * Command-line shell for the database engine: option rules turn arguments into settings and a
 * queue of actions, which Run executes in order once parsing is done. With nothing queued it opens
 * a catalog, lists a data file's container, or prints syntax. The parser and the connection are
 * built lazily, and Dispose closes the connection only if it was ever built, while always cleaning
 * up the block-device manager. Interactive mode buffers SQL lines until an empty line or "go" and
 * offers dot-commands for listings. TableDefinitionFactory turns an imported CSV table into a
 * CREATE TABLE statement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using Common.Data;
using Common.Logging;
using SQL2DB.BlockDevices;
using SQL2DB.BlockDevices.Abstract;
using SQL2DB.BlockDevices.Data;
using SQL2DB.Bootstrap;
using SQL2DB.Client;
using SQL2DB.Diagnostics;
using SQL2DB.Interfaces;
using SQL2DB.Interop;
using Tools.Build;

namespace SQL2DB.Shell
{
    public class SQLShellProgram : IDisposable
    {
        /// <summary>
        /// Built and opened on the first read of Connection, so every action that touches the
        /// database shares one open connection.
        /// </summary>
        private readonly Lazy<VdbConnection> _connection;
        private readonly Lazy<VersatileCommandLineParser> _parser;
        /// <summary>
        /// Filled by option callbacks during parsing; nothing runs until parsing ends, so settings
        /// such as -d apply no matter where they appear among the arguments.
        /// </summary>
        private readonly Queue<Action> _actions;
        public string ArgumentFilePath { get; set; }

        public string CatalogName { get; set; }

        public IDbConnection Connection => _connection.Value;

        public bool CreateIf { get; set; }

        public string DataFilePath { get; set; }

        public Version EngineVersion => typeof(IDataEngineAdapter).Assembly.GetName().Version;

        public bool IsInteractive { get; set; }

        protected VersatileCommandLineParser Parser => _parser.Value;

        public SQLShellProgram()
        {
            _actions = new Queue<Action>();
            _parser = new Lazy<VersatileCommandLineParser>(ValidateParser);
            _connection = new Lazy<VdbConnection>(ValidateConnection);
        }

        public bool Verbose { get; set; }

        public bool ShowCleanup { get; set; }

        /// <summary>
        /// "libdb", "listing" and "bdcs" map to fixed switches; any other name is resolved as a
        /// partial type name, and an unknown name only logs a warning, so parsing goes on.
        /// </summary>
        protected void SetTraceFlag(string name)
        {
            switch (name)
            {
                case "libdb":
                    VirtualMachine.VdbSetTraceOption("verbose", 1);
                    break;
                case "listing":
                    ClassTrace.SetTrace(typeof(SQLCompilerListingTraceFlag), true);
                    break;
                case "bdcs":
                    ClassTrace.SetTrace(typeof(BlockDeviceVerboseTraceFlag), true);
                    ClassTrace.SetTrace(typeof(BlockDeviceIOTraceFlag), true);
                    break;
                default:
                    {
                        if (PartialTypeResolver.TryResolve(name, null, out var type))
                            ClassTrace.SetTrace(type, true);
                        else
                            Warning("W4225-06: trace flag " + name.Quote() + " was not found.");

                        break;
                    }
            }
        }

        /// <summary>
        /// The very-verbose form also switches the default log format to extended.
        /// </summary>
        protected void SetVerbose(bool very = false)
        {
            Verbose = true;

            if (very)
                Log.DefaultFormat = LogPrinterFormat.extended;
        }

        /// <summary>
        /// The thrown ArgumentException ends the current action and is logged by Run's handler.
        /// </summary>
        protected void Check(bool condition, string message)
        {
            if (!condition) throw new ArgumentException(message);
        }

        protected void Trace(string message, params object[] data)
            => Log.CreateDebug().WithHeader(message).WithData(data).Submit();

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateDebug().WithHeader(message).WithData(data).Submit();
        }

        protected void Warning(string message, params object[] data)
            => Log.CreateWarning().WithHeader(message).WithData(data).Submit();

        /// <summary>
        /// IsValueCreated keeps disposal from creating and opening a connection just to close it.
        /// </summary>
        public void Dispose()
        {
            if (_connection.IsValueCreated)
            {
                Trace(ShowCleanup, "M4630-19: disposing connection ...");
                _connection.Value.Dispose();
            }

            Trace(ShowCleanup, "M4630-19: cleanup block-device manager ...");
            BlockDeviceManager.Cleanup();
            Trace(ShowCleanup, "M4630-19: cleanup completed.");
        }

        /// <summary>
        /// The number in each rule is how many values the option takes, read back as a[0]. Commands
        /// such as import or install only enqueue work, so their order on the command line is their
        /// run order; "open" does nothing itself, since Open is chosen by Run's default when
        /// nothing else is queued.
        /// </summary>
        private VersatileCommandLineParser ValidateParser()
        {
            var parser = new VersatileCommandLineParser();

            parser.AddOptionRule(0, "create", _ => CreateIf = true);
            parser.AddOptionRule(0, "open", _ => { });
            parser.AddOptionRule(0, "import", _ => QueueAction(Import));
            parser.AddOptionRule(0, "install", _ => QueueAction(Install));
            parser.AddOptionRule(0, "libraries", _ => QueueAction(LibraryListing));
            parser.AddOptionRule(0, "--bootstrap", _ => QueueAction(Bootstrap));
            parser.AddOptionRule(0, "--help", _ => QueueAction(Syntax));

            parser.AddOptionRule(1, "-d", a => DataFilePath = a[0]);
            parser.AddOptionRule(1, "-c", a => CatalogName = a[0]);
            parser.AddOptionRule(1, "-t|--trace", a => SetTraceFlag(a[0]));
            parser.AddOptionRule(0, "-i|--interactive", _ => IsInteractive = true);
            parser.AddOptionRule(1, "-f|--file", a => ArgumentFilePath = a[0]);
            parser.AddOptionRule(0, "-v|--verbose", _ => SetVerbose(false));
            parser.AddOptionRule(1, "-p|--password", a => SetPassword(a[0]));
            parser.AddOptionRule(0, "-ll|--very-verbose", _ => SetVerbose(true));

            return parser;
        }

        /// <summary>
        /// The catalog defaults to the data file name without extension: "data/shop.vdb" gives
        /// "shop". The connection is opened before it is cached.
        /// </summary>
        private VdbConnection ValidateConnection()
        {
            string connectionString;
            string catalogName = CatalogName ?? Path.GetFileNameWithoutExtension(DataFilePath);

            connectionString = $"Data Source={DataFilePath};Initial Catalog={catalogName};BlockDeviceDriver=cs:";
            Trace("M4225-04: using connection " + connectionString.Quote() + ".");

            var connection = new VdbConnection(new ConnectionStringParser().ParseConnectionString(connectionString));

            connection.Open();
            return connection;
        }

        /// <summary>
        /// Console logging at debug level and the object-factory setup must be in place before the
        /// program runs; the using block disposes the program even when Run fails.
        /// </summary>
        public static void Main(string[] arguments)
        {
            LogContext.Default.AddFollower(new ConsoleLogFollower());
            Log.DefaultMinimumSeverity = LogSeverity.debug;
            ObjectFactorySetup.LoadAssemblies(_ => true);
            ObjectFactorySetup.Install();

            using (var program = new SQLShellProgram())
                program.Run(arguments);
        }

        /// <summary>
        /// Parse returns the arguments no rule consumed; any leftover aborts before a single action
        /// runs.
        /// </summary>
        public void Run(string[] arguments)
        {
            try
            {
                var unparsed = Parser.Parse(arguments).ToArray();

                if (unparsed.Length != 0)
                    throw new ArgumentException("E4217-13: arguments " + unparsed.ToSeparatorList().Quote() + " were not processed.");

                // Defaults: -d with -c opens the catalog, -d alone lists the data file's
                // container, no -d prints syntax.
                if (_actions.Count == 0)
                {
                    if (this.DataFilePath != null)
                    {
                        if (CatalogName != null)
                            QueueAction(Open);
                        else
                            QueueAction(DataFileListing);
                    }
                    else
                        QueueAction(Syntax);
                }

                // Enumerating the queue does not dequeue it, and an action that enqueued another
                // would invalidate this enumeration; the first action to throw skips the rest.
                foreach (var action in _actions)
                    action();
            }
            catch (Exception e)
            {
                Log.CreateError().WithHeader(e.ToSummaryString()).WithExceptionData(e).Submit();
            }
        }

        private void QueueAction(Action action)
        {
            _actions.Enqueue(action);
        }

        /// <summary>
        /// Each call wraps the one shared connection in a new command context; the first call opens
        /// the connection.
        /// </summary>
        private DbCommandContext OpenDatabase()
        {
            return new DbCommandContext(Connection);
        }

        private void SetPassword(string password)
        {
        }

        /// <summary>
        /// Needs the library source directory relative to the current directory and a non-blank
        /// SUCTION environment variable; output goes to a "generated" folder under the sources, and
        /// the four generation steps run in this order.
        /// </summary>
        private void Bootstrap()
        {
            var codelet = new BootstrapProcedure();

            codelet.ProjectDirectory = Directory.GetCurrentDirectory();
            Check(Directory.Exists(codelet.LibrarySourceLocation), "E4217-14: library source directory was not found.");

            string suction = Environment.GetEnvironmentVariables()["SUCTION"] as string;

            Check(!string.IsNullOrWhiteSpace(suction), "E4217-16: set SUCTION environment variable.");
            codelet.SuctionToolLocation = suction;
            codelet.OutputDirectory = Path.Combine(codelet.LibrarySourceLocation, "generated");

            Trace("M4217-15: generating cursor-library (LIBDB) source code ...");

            codelet.GenerateHeaderFilesFromModel();
            codelet.GenerateMasterSchemaSourceCode();
            codelet.GenerateVirtualMachineSourceCode();
            codelet.GenerateEnumerations();
        }

        private void Syntax()
        {
            Log.Information($"SQL2DB Shell Program, v{EngineVersion}");
            Log.Debug("\nsyntax: ( open | create ) [ -i ] [ -d <path> ] [ -c <catalog> ]\n\n" +
                "-c   <catalog-name>         name of catalog, defaults to filename\n" +
                "-d   <container-file>       path to database container file\n" +
                "-i                          enable interactive mode");
        }

        private void InteractiveSyntax()
        {
            Log.Information($"SQL2DB Shell Program, v{EngineVersion}");
            Log.Debug("{0}",
                "\nEnter SQL commands, terminating with empty line or go.\n\n" +
                "Helper Commands:\n\n" +
                ".files               list block-device manager (BDCS) files\n" +
                ".procs               list user procedures\n" +
                ".tables              list user tables\n" +
                ".listing <procname>  generate listing\n" +
                ".run { files }       execute given SQL files\n"
            );
        }

        /// <summary>
        /// Without -i this only opens the database and releases the context again.
        /// </summary>
        private void Open()
        {
            Trace("M4225-03: using datafile " + DataFilePath.Quote() + " ...");

            using (var db = OpenDatabase())
            {
                if (IsInteractive)
                    InteractiveLoop(db);
            }
        }

        /// <summary>
        /// Reads a CSV file whose first row names the columns, names the table after the file
        /// ("sales.csv" gives "sales"), builds its CREATE TABLE statement and executes it.
        /// </summary>
        private void Import()
        {
            Check(!string.IsNullOrWhiteSpace(ArgumentFilePath), "E4228-05: file argument required.");

            string filename = Path.GetFullPath(ArgumentFilePath);

            Check(File.Exists(filename), "E4228-06: file not found.");

            CsvToTableReader reader;

            // The stream closes once parsing ends; the parsed table stays in memory.
            using (var filestream = File.OpenRead(filename))
                reader = new CsvToTableReader { HasColumnNames = true }.Parse(filestream);

            var datatable = reader.Table;

            datatable.TableName = Path.GetFileNameWithoutExtension(ArgumentFilePath);

            string sql = new TableDefinitionFactory(datatable).SchemaSQL;

            Log.Restraint("R4228-08:\n{0}", sql);

            using (var context = OpenDatabase())
            {
                context.PrepareSQL(sql);
                context.Command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Treats the data-file path as the files directory of a block-device container, mounts it
        /// and prints its files, without opening a catalog.
        /// </summary>
        private void DataFileListing()
        {
            Trace("M4406-13: listing datafile ...");

            var manager = BlockDeviceManager.Instance;
            var parameters = new BlockDeviceContainerParameters
            {
                FilesDirectory = DataFilePath,
                BlockDeviceDriver = "cs:",
            };

            manager.MapDirectory(parameters);

            var container = manager.OpenContainer(DataFilePath);

            container.Mount();

            BlockDeviceContainerListing(container);
        }

        private void Install()
        {
            var status = LibraryInstaller.Status.Result;

            Trace("D4630-20: SQL cursor-library status:\n" + ObjectDebugFormatter.ToDebugString(status));
        }

        /// <summary>
        /// Prints one line per libdb.dll found under Manufacturing/Binaries relative to the current
        /// directory.
        /// </summary>
        private void LibraryListing()
        {
            Trace("U4833-07: manufcaturing cursor library (libdb.dll) versions:\n" +
                ReadLibraryVersions()
                    .Select(v => $"D4833-08: {v.Version,20} {v.Platform,10} {v.Bitness,3} {v.FileName} {v.InstallationDirectory}")
                    .ToSeparatorList("\n"));
        }

        /// <summary>
        /// The prompt shows only while the buffer is empty, so continuation lines get none. End of
        /// input or "exit" stops the loop; "?", "help" and dot-lines are handled at once, even
        /// mid-statement, and leave the buffer intact. An empty line or "go" sends the trimmed
        /// buffer and clears it.
        /// </summary>
        private void InteractiveLoop(DbCommandContext db)
        {
            string line;
            StringBuilder buffer = new StringBuilder();
            bool loop = true;

            while (loop)
            {
                if (buffer.Length == 0)
                    Console.Write("sql> ");

                line = Console.ReadLine();

                try
                {
                    if (line == null || line == "exit")
                        loop = false;
                    else if ("?" == line || "help" == line)
                        InteractiveSyntax();
                    else if (line.StartsWith("."))
                        InteractiveShortcut(db, line);
                    else if (line == null || line == "" || line == "go")
                    {
                        string sql = buffer.ToString().Trim();

                        buffer.Clear();
                        InteractiveExecute(db, sql);
                    }
                    else
                        buffer.AppendLine(line);
                }
                catch (Exception e)
                {
                    Log.CreateError().WithHeader(e.Message).WithExceptionData(e).Submit();
                }
            }
        }

        /// <summary>
        /// The line is split on spaces and tabs; the first part picks the command and the rest are
        /// its arguments, such as ".run a.sql b.sql". The table and procedure queries keep rows
        /// with SchemaID above 0.
        /// </summary>
        private void InteractiveShortcut(DbCommandContext db, string line)
        {
            var parts = line.Split(new[] { ' ', '\t' });

            switch (parts.FirstOrDefault())
            {
                case ".tables": InteractiveExecute(db, "select * from SYSTEM_TABLES where 0 < SchemaID"); break;
                case ".procs":
                case ".procedures":
                    InteractiveExecute(db, "select ProcedureID, ProcedureName from SYSTEM_PROCEDURES where 0 < SchemaID"); break;
                case ".run":
                    foreach (var arg in parts.Skip(1))
                        InteractiveExecute(db, ReadSQLFile(arg));

                    break;
                case ".listing":
                    foreach (var arg in parts.Skip(1))
                        ProcedureListing(db, arg);

                    break;
                case ".files":
                    foreach (var container in BlockDeviceManager.Instance.Containers)
                        BlockDeviceContainerListing(container);

                    break;
                case ".libraries":
                    LibraryListing();
                    break;
                default:
                    Warning("W4236-11: SQLSH special command " + line.Quote() + " was not supported.");
                    break;
            }
        }

        /// <summary>
        /// Prints one aligned row per file: index, name, handle number and size.
        /// </summary>
        private void BlockDeviceContainerListing(BlockDeviceContainer c)
        {
            StringBuilder result = new StringBuilder();

            foreach (var file in c.Files)
            {
                result.AppendFormat("  [{0,2}] {1,-30} {2,6} {3,12}", file.FileIndex, file.Name, file.HandleNumber, file.FileSize);
                result.AppendLine();
            }

            Trace("M4260-15: container " + c.PhysicalPath.Quote() + ":\n" + result);
        }

        /// <summary>
        /// Needs the connection to provide an IDataEngineAdapter. A name ending in .sql is compiled
        /// from that file's text and its listing goes beside it ("q/report.sql" gives
        /// "q/report.lst"); any other name is looked up as a stored procedure and written to
        /// "&lt;name&gt;.lst" in the current directory.
        /// </summary>
        private void ProcedureListing(DbCommandContext db, string procname)
        {
            string listingfile;
            IDataEngineCodelet codelet;

            if (db.Command.Connection is IServiceProvider serviceProvider
                && serviceProvider.TryGetService(out IDataEngineAdapter engine))
            {
                if (procname.EndsWith(".sql", StringComparison.InvariantCultureIgnoreCase))
                {
                    listingfile = Path.ChangeExtension(procname, ".lst");

                    using (StreamReader reader = new StreamReader(procname))
                        codelet = engine.GenerateDynamicCode(null, reader.ReadToEnd(), null);
                }
                else
                {
                    listingfile = procname + ".lst";

                    IDataEngineCodelet reference = engine.GetProcedureCodelet(procname);

                    if (reference != null)
                        codelet = reference;
                    else
                        throw new FileNotFoundException("E4406-17: procedure " + procname.Quote() + " was not found.");
                }
            }
            else
                throw new NotSupportedException("E4406-16: listing was not supported.");

            listingfile = Path.GetFullPath(listingfile);
            File.WriteAllText(listingfile, codelet.Listing);
            Trace("M4240-04: listing file " + listingfile.Quote() + " written.");
        }

        /// <summary>
        /// The statement is prepared before it is traced, and errors become warnings here, so the
        /// interactive loop and .run continue after a bad statement.
        /// </summary>
        private void InteractiveExecute(DbCommandContext db, string sql)
        {
            try
            {
                db.PrepareSQL(sql);

                Trace("M4225-10: sending SQL:\n" + sql);

                var printer = new DataResultTextPrinter();

                printer.PrintCommandResults(db.Command);
            }
            catch (Exception e)
            {
                Warning(ReadErrorMessage(e), e);
            }
        }

        private string ReadSQLFile(string filename)
        {
            return File.ReadAllText(filename);
        }

        /// <summary>
        /// Unwraps nested TargetInvocationException layers down to the first other exception, or to
        /// the last one that has no inner exception, so the message shown is the underlying
        /// error's.
        /// </summary>
        private string ReadErrorMessage(Exception error)
        {
            while ((error is System.Reflection.TargetInvocationException) && error.InnerException != null)
                error = error.InnerException;

            return error.Message;
        }

        private IEnumerable<LibraryStatus> ReadLibraryVersions()
        {
            string topdir = "Manufacturing/Binaries";

            topdir = Path.GetFullPath(topdir);

            return ReadBinariesDirectory(topdir, new string[0]);
        }

        /// <summary>
        /// Walks depth-first: subdirectories are read before the current directory's libdb.dll, and
        /// segments carry the path relative to root. A file whose version cannot be read is logged
        /// and skipped; a file with no version entry is listed with a null Version.
        /// </summary>
        private IEnumerable<LibraryStatus> ReadBinariesDirectory(string root, IEnumerable<string> segments)
        {
            string physicalpath = Path.Combine(root, segments.ToPlatformPath());
            var items = new List<LibraryStatus>();

            foreach (var dir in Directory.GetDirectories(physicalpath))
                items.AddRange(ReadBinariesDirectory(root, segments.Concat(new[] { Path.GetFileName(dir) })));

            foreach (var file in Directory.GetFiles(physicalpath, "libdb.dll"))
            {
                try
                {
                    var reader = new LibraryVersionReader();

                    reader.Read(file);

                    items.Add(new LibraryStatus
                    {
                        InstallationDirectory = physicalpath,
                        FileName = Path.GetFileName(file),
                        Version = reader.IsVersionPresent ? reader.Version : null,
                        Platform = reader.Platform.ToString(),
                        Bitness = reader.Bitness,
                    });
                }
                catch (Exception e)
                {
                    Warning("W4833-11: library candidate " + file.Quote() + " not used.", e);
                }
            }

            return items;
        }
    }

    /// <summary>
    /// Builds CREATE TABLE text from a DataTable on the first read of SchemaSQL and caches it, so
    /// RowIndexColumn must be set before that read.
    /// </summary>
    class TableDefinitionFactory
    {
        private readonly Lazy<string> _schemasql;

        public DataTable Table { get; }

        public string SchemaSQL => _schemasql.Value;

        public string RowIndexColumn { get; set; }

        public TableDefinitionFactory(DataTable table)
        {
            Table = table;
            RowIndexColumn = "RID";
            _schemasql = new Lazy<string>(ValidateTableDefinition);
        }

        /// <summary>
        /// With RowIndexColumn "RID", a table "sales" and one string column "name" whose longest
        /// value has 12 characters, this yields an identity RID column, name VARCHAR(12) NULL and a
        /// primary-key constraint on RID named from "sales_RK". Every imported column is nullable.
        /// </summary>
        public string ValidateTableDefinition()
        {
            StringBuilder buffer = new StringBuilder();

            buffer.AppendLine("CREATE TABLE " + Table.TableName.SQLIDQuote());
            buffer.AppendLine("(");

            if (RowIndexColumn != null)
                buffer.AppendLine("\t" + RowIndexColumn.PadRight(24) + " INT IDENTITY NOT NULL,");

            for (int j = 0; j < Table.Columns.Count; ++j)
            {
                var column = Table.Columns[j];

                buffer.AppendLine("\t" + column.ColumnName.SQLIDQuote().PadRight(24) + " " + GetSQLDataType(column) + " NULL,");
            }

            if (RowIndexColumn != null)
            {
                buffer.AppendLine();
                buffer.AppendLine("\tCONSTRAINT " + (Table.TableName + "_RK").SQLIDQuote() + " PRIMARY KEY(" + RowIndexColumn + ")");
            }

            buffer.AppendLine(")");

            return buffer.ToString();
        }

        /// <summary>
        /// Only string columns are mapped; the length is the longest value, with null and DBNull
        /// counting 0. A table with no rows makes Max throw InvalidOperationException, and any
        /// other column type throws NotSupportedException, which ends the import.
        /// </summary>
        private string GetSQLDataType(DataColumn column)
        {
            string result;

            if (column.DataType == typeof(string))
            {
                int maxlen = Table.Rows.Cast<DataRow>().Max(r => ((r[column] as string)?.Length) ?? 0);

                result = "VARCHAR(" + maxlen + ")";
            }
            else
                throw new NotSupportedException("E4228-06: datatype [" + column.DataType.Name + "] was not supported.");

            return result;
        }
    }
}
