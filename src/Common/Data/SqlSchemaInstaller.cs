/*
 * Installs and upgrades SQL schema objects described by template classes, using a host for
 * database access and two tracking tables for versions. A template gathers SQL objects and XML
 * upgrade documents from embedded resources. Install first runs Prepare once to create the
 * tracking tables, then splits the template's objects into tables and routines, installs tables
 * before routines and finally records the application version. Missing objects are created; a
 * table whose stored checksum differs is upgraded through a matching XML script, while a routine
 * is simply reinstalled. CheckOnly runs the same decisions and counts but skips every database
 * write.
 */
using Common.Data.Installer;
using Common.Tokenization;
using Common.Tokens;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;

namespace Common.Data
{
    /// <summary>
    /// Raised for installation failures, such as a table with no matching upgrade script or a host
    /// error while installing an object.
    /// </summary>
    public class SqlSchemaInstallerException : Exception
    {
        public SqlSchemaInstallerException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Summary of one InstallTemplate run; the counts also include objects that CheckOnly only
    /// simulated changing.
    /// </summary>
    public class SqlSchemaInstallerResult
    {
        public int NumberOfElementsCreated;
        public int NumberOfElementsUpdated;
        public string Application;
        public string Version;

        public SqlSchemaInstallerResult()
        {
        }
    }

    /// <summary>
    /// Base class for schema definitions: a subclass sets ApplicationName and Version and registers
    /// its objects, either directly with AddObject or from embedded resources. The XML documents
    /// loaded here are where UpdateScriptInquiry looks for table upgrade scripts.
    /// </summary>
    public abstract class SqlSchemaTemplate
    {
        /// <summary>
        /// Objects keep their registration order, which is the order they are checked within their
        /// group at install time.
        /// </summary>
        private List<SqlSchemaObject> _objects = new List<SqlSchemaObject>();
        private List<XmlDocument> _documents = new List<XmlDocument>();

        public string ApplicationName { get; protected set; }
        public IEnumerable<XmlDocument> Documents { get { return _documents; } }
        public string OwnerName { get; protected set; }
        public IEnumerable<SqlSchemaObject> Objects { get { return _objects; } }
        public string Version { get; protected set; }

        public SqlSchemaTemplate()
        {
        }

        protected void AddObject(SqlSchemaObject sobject)
        {
            _objects.Add(sobject);
        }

        /// <summary>
        /// Example: "users" becomes "users.sql" and is parsed as one SQL object, "upgrade.XML" is
        /// loaded as an XML document, and "notes.txt" is only logged and skipped.
        /// </summary>
        protected void AddResourceFiles(Assembly source, params string[] files)
        {
            SqlSchemaObjectReader reader = new SqlSchemaObjectReader();

            foreach (string path in files)
            {
                string fullpath = path;

                // The extension is lower-cased only for the switch; the resource name keeps its
                // original case.
                string ext = Path.GetExtension(path).ToLower();
                if (String.IsNullOrEmpty(ext))
                {
                    ext = ".sql";
                    fullpath = path + ext;
                }

                // Any failure, from opening the resource to parsing it, is wrapped with the
                // resource name. The first bad file stops the loop, and files registered before it
                // stay registered.
                try
                {
                    using (Stream stream = source.GetResourceStream(fullpath))
                    {
                        switch (ext)
                        {
                            case ".sql":
                                AddObject(reader.Read(stream));
                                break;
                            case ".xml":
                                AddDocument(stream);
                                break;
                            default:
                                Log.Warning("W5135-03: SQL schema resource {0} was not used.", fullpath.Quote());
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    throw new SqlSchemaException("E2283-14: SQL schema file " + fullpath.Quote() + " installation error.", e);
                }
            }
        }

        /// <summary>
        /// Loads the whole stream as one XmlDocument; malformed XML throws, and the caller wraps
        /// the error.
        /// </summary>
        private void AddDocument(Stream stream)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(stream);
            _documents.Add(doc);
        }
    }

    /// <summary>
    /// Keeps state across calls: AffectedObjects and the change counter keep growing over every
    /// Install on the same instance.
    /// </summary>
    public class SqlSchemaInstaller
    {
        /// <summary>
        /// Set only while a template is installing, and used in error messages.
        /// </summary>
        private SqlSchemaTemplate _currentemplate;
        /// <summary>
        /// Every object created, reinstalled or upgraded, including those that CheckOnly only
        /// simulated; the list is never cleared.
        /// </summary>
        private readonly List<SqlSchemaObject> _affected;
        /// <summary>
        /// False until Prepare completes. While it is false, existing objects are not
        /// version-checked and no version rows are written, because the tracking tables may not
        /// exist yet.
        /// </summary>
        private bool _appschemaready;
        /// <summary>
        /// Total changes made by this instance, never reset. Once anything has changed, including
        /// the tracking tables created by Prepare on a fresh database, every later install rewrites
        /// its application version.
        /// </summary>
        private int _changecount;

        public IEnumerable<SqlSchemaObject> AffectedObjects { get { return _affected; } }
        /// <summary>
        /// When true, checks and counts still run, but the host is never asked to change the
        /// database.
        /// </summary>
        public bool CheckOnly { get; set; }
        protected ISqlSchemaHost Host { get; }

        public SqlSchemaInstaller(ISqlSchemaHost host)
        {
            if (host == null)
                throw new ArgumentNullException("host");

            Host = host;
            _affected = new List<SqlSchemaObject>();
        }

        /// <summary>
        /// The type name, padded to 30 characters, is the prefix of every Trace message.
        /// </summary>
        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// Evaluated again on each access rather than cached.
        /// </summary>
        protected bool Verbose { get { return ClassTrace.IsTraceEnabled(typeof(SqlSchemaInstaller)); } }

        protected void Trace(string message)
        {
            if (Verbose)
                Log.Debug("[{0,-30}] {1}", this, message);
        }

        /// <summary>
        /// Installs the bootstrap template with its two tracking tables. Only missing tables are
        /// created, and nothing is recorded for them, because the flag is set only afterwards.
        /// </summary>
        public void Prepare()
        {
            InstallTemplate(new SqlSchemaInstallerTemplate());
            // Set only after success, so if the bootstrap install throws, the next Install runs
            // Prepare again.
            _appschemaready = true;
        }

        /// <summary>
        /// Example: on an empty database, the first Install creates the tracking tables, then the
        /// template's objects, and records their checksums and the application version.
        /// </summary>
        public SqlSchemaInstallerResult Install(SqlSchemaTemplate template)
        {
            ValidateAppSchema();

            return InstallTemplate(template);
        }

        private void ValidateAppSchema()
        {
            if (!_appschemaready)
                Prepare();
        }

        /// <summary>
        /// Scratch data for one install: the template, the combined object types, the objects split
        /// into two groups, and the create and update counters.
        /// </summary>
        private class TemplateElements
        {
            /// <summary>
            /// Bitwise union of every object type in the template, including unsupported ones.
            /// </summary>
            public SqlSchemaObjectType sotypes;
            public SqlSchemaTemplate template;

            public List<SqlSchemaObject>
                tables = new List<SqlSchemaObject>(),
                procedures = new List<SqlSchemaObject>();

            public int createcount, updatecount;

            public TemplateElements()
            {
            }
        }

        /// <summary>
        /// Sorts the template's objects into tables and routines. Every unsupported object is
        /// collected first, so a single error lists them all; an unknown type throws at once.
        /// </summary>
        private TemplateElements LoadElements(SqlSchemaTemplate template)
        {
            TemplateElements elements;
            SqlSchemaObjectType type;
            List<string> unsupported = new List<string>();

            elements = new TemplateElements();
            elements.template = template;

            foreach (SqlSchemaObject sobject in template.Objects)
            {
                type = sobject.ObjectType;

                // Added before the support check, so the union also covers objects rejected below.
                elements.sotypes |= type;

                if (!Host.IsSchemaObjectTypeSupported(type))
                {
                    unsupported.Add(sobject.Name.SQLIDQuote());
                    continue;
                }

                switch (type)
                {
                    case SqlSchemaObjectType.table:
                        elements.tables.Add(sobject);
                        break;

                    // Procedures, functions and views share the routine path, which reinstalls
                    // them instead of using upgrade scripts.
                    case SqlSchemaObjectType.procedure:
                    case SqlSchemaObjectType.function:
                    case SqlSchemaObjectType.view:
                        elements.procedures.Add(sobject);
                        break;

                    default:
                        throw new NotSupportedException("E3756-15: SQL installer object-type " + type + " was not supported.");
                }
            }

            // Example: two unsupported views produce one exception that names both.
            if (unsupported.Any())
                throw new NotSupportedException("E2635-05: database [" + Host + "] does not support schema object-types: " + unsupported.ToSeparatorList(null) + ".");

            return elements;
        }

        /// <summary>
        /// Runs one template from start to end; _currentemplate is cleared in the finally block
        /// even when installing throws.
        /// </summary>
        private SqlSchemaInstallerResult InstallTemplate(SqlSchemaTemplate template)
        {
            TemplateElements elements;

            SqlSchemaInstallerResult result = new SqlSchemaInstallerResult();

            try
            {
                _currentemplate = template;

                elements = LoadElements(template);

                // A second check on the combined types, made after each type has passed on its
                // own.
                if (!Host.IsSchemaObjectTypeSupported(elements.sotypes))
                    throw new NotSupportedException("E2635-05: database [" + Host + "] does not support schema object types (" + elements.sotypes + ").");

                // Tables are handled before routines, so a table failure throws before any routine
                // is touched.
                InstallTables(elements);
                InstallProcedures(elements);

                // The result fields are filled before the version row is written, and under
                // CheckOnly as well.
                result.NumberOfElementsCreated = elements.createcount;
                result.NumberOfElementsUpdated = elements.updatecount;
                result.Application = template.ApplicationName;
                result.Version = template.Version;

                if (!CheckOnly)
                {
                    // Runs even when this template changed nothing, as long as the instance has
                    // counted any earlier change.
                    UpdateApplicationVersion(template);

                    if (Verbose)
                    {
                        if (elements.createcount > 0 || elements.updatecount > 0)
                        {
                            Log.CreateDebug().WithHeader("S2042-02: database schema {0} version {1} installed ({2} creates, {3} updates)", template.ApplicationName.Quote(), template.Version.Quote(), elements.createcount, elements.updatecount).Submit();
                        }
                    }
                }
            }
            finally
            {
                _currentemplate = null;
            }

            return result;
        }

        /// <summary>
        /// Creates missing tables. An existing table with a different stored checksum is never
        /// recreated; it is upgraded with a script whose PreviousVersion and NewVersion are the
        /// stored and the new checksum.
        /// </summary>
        private void InstallTables(TemplateElements elements)
        {
            SqlSchemaTemplate template = elements.template;

            foreach (SqlSchemaObject sobject in elements.tables)
            {
                Trace("checking table " + sobject.Name.Quote() + " ...");

                if (!IsObjectInstalled(sobject))
                {
                    InstallObject(sobject, false);
                    // Records the new checksum right after creation; this does nothing during
                    // Prepare.
                    UpdateComponentVersion(template, sobject);
                    elements.createcount++;
                    _changecount++;
                }
                else if (_appschemaready)
                {
                    // A table with no stored checksum counts as equal and is left alone.
                    if (!IsObjectVersionEqual(template, sobject))
                    {
                        string previouschecksum = ReadInstalledObjectVersion(template, sobject.Name);
                        // Example: stored checksum A and template checksum B need an XML element
                        // with this table's Name, PreviousVersion A and NewVersion B. Without one,
                        // the install stops with an incompatible-schema error.
                        string updatesql = UpdateScriptInquiry.TryGetUpdateScript(template, sobject.Name, previouschecksum, sobject.Checksum);
                        if (updatesql != null)
                        {
                            // Added here directly, because upgrades do not go through
                            // InstallObject.
                            _affected.Add(sobject);
                            Log.CreateDebug().WithHeader("R5135-02: search table update script for " + sobject.Name.Quote() + " version " + previouschecksum + " -> " + sobject.Checksum + " ...").WithData(updatesql).Submit();
                            // Under CheckOnly the script is logged but not run, and the checksum
                            // write below skips itself.
                            if (!CheckOnly)
                                Host.InstallUpgradeScript(updatesql);
                            UpdateComponentVersion(template, sobject);
                            elements.updatecount++;
                            _changecount++;
                        }
                        else
                            throw new SqlSchemaInstallerException("E2127-09: schema object " + sobject.Name.Quote() + " is incompatible in database [" + Host + "]", null);
                    }
                }
            }
        }

        /// <summary>
        /// Routines are created when missing and reinstalled in place when their stored checksum
        /// differs; no upgrade script is involved.
        /// </summary>
        private void InstallProcedures(TemplateElements elements)
        {
            foreach (SqlSchemaObject sobject in elements.procedures)
            {
                Trace("checking procedure " + sobject.Name.Quote() + " ...");

                if (!IsObjectInstalled(sobject))
                {
                    InstallObject(sobject, false);
                    UpdateComponentVersion(elements.template, sobject);
                    elements.createcount++;
                    _changecount++;
                }
                else if (_appschemaready)
                {
                    if (!IsObjectVersionEqual(elements.template, sobject))
                    {
                        // Passes update as true because the object already exists.
                        InstallObject(sobject, true);
                        UpdateComponentVersion(elements.template, sobject);
                        elements.updatecount++;
                        _changecount++;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the single appschemaversion row for the application (app is that table's
        /// primary key), but only once a change has been counted.
        /// </summary>
        private void UpdateApplicationVersion(SqlSchemaTemplate template)
        {
            if (!_appschemaready)
                return;

            if (CheckOnly)
                return;

            if (0 < _changecount)
            {
                using (IDbConnection connection = Host.GetConnection())
                {
                    using (IDbCommand command = connection.CreateCommand())
                    {
                        command.AddParameter("@app", template.ApplicationName);
                        command.AddParameter("@version", template.Version);

                        // Delete, then insert, reusing the same parameters on one command, so the
                        // old version row is replaced rather than duplicated.
                        command.CommandText = "DELETE FROM appschemaversion WHERE app = @app";
                        command.ExecuteNonQuery();

                        command.CommandText = "INSERT INTO appschemaversion(app, version) VALUES (@app, @version)";
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Writes the object's checksum, not the template Version, into componentversion; this is
        /// skipped before Prepare finishes and under CheckOnly.
        /// </summary>
        private void UpdateComponentVersion(SqlSchemaTemplate template, SqlSchemaObject sobject)
        {
            if (!_appschemaready)
                return;

            if (CheckOnly)
                return;

            using (IDbConnection connection = Host.GetConnection())
            {
                using (IDbCommand command = connection.CreateCommand())
                {
                    command.AddParameter("@app", template.ApplicationName);
                    command.AddParameter("@component", sobject.Name);
                    command.AddParameter("@checksum", sobject.Checksum);

                    // The delete and the insert run as one batch, so each (app, component) pair
                    // keeps a single row.
                    command.CommandText = "DELETE FROM componentversion WHERE app = @app AND component = @component; INSERT INTO componentversion(app, component, version) VALUES (@app, @component, @checksum)";
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns true when no checksum is stored, which lets objects installed before tracking
        /// pass without an upgrade.
        /// </summary>
        private bool IsObjectVersionEqual(SqlSchemaTemplate template, SqlSchemaObject sobject)
        {
            bool versionequal;
            string objectversion = ReadInstalledObjectVersion(template, sobject.Name);
            if (objectversion == null)
                versionequal = true;
            else
                versionequal = sobject.Checksum.Equals(objectversion);

            return versionequal;
        }

        /// <summary>
        /// Returns null both when no row exists and when the stored version is NULL; the table path
        /// calls it twice for each changed table.
        /// </summary>
        private string ReadInstalledObjectVersion(SqlSchemaTemplate template, string name)
        {
            string objectversion = null;

            using (IDbConnection connection = Host.GetConnection())
            {
                using (IDbCommand command = connection.CreateCommand())
                {
                    command.AddParameter("@app", template.ApplicationName);
                    command.AddParameter("@component", name);

                    command.CommandText = "SELECT version FROM componentversion WHERE app = @app AND component = @component";

                    using (IDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                            return null;    // definition not found

                        if (reader.IsDBNull(0))
                        {
                            objectversion = null;
                        }
                        else
                        {
                            objectversion = reader.GetString(0);
                        }
                    }
                }
            }

            return objectversion;
        }

        private bool IsObjectInstalled(SqlSchemaObject so)
        {
            return Host.IsSchemaObjectInstalled(so.ObjectType, so.Name);
        }

        /// <summary>
        /// Records the object as affected before the CheckOnly test, so simulated installs are
        /// listed too.
        /// </summary>
        private void InstallObject(SqlSchemaObject so, bool update)
        {
            _affected.Add(so);

            if (!CheckOnly)
            {
                try
                {
                    Trace("install " + so.Name.Quote() + " ...");
                    Host.InstallSchemaObject(so.ObjectType, so.Name, so.SQL, update);
                }
                catch (Exception e)
                {
                    // Logs the detailed error only in verbose mode; the exception below is thrown
                    // either way and wraps the host's error.
                    if (Verbose)
                    {
                        Log.CreateWarning().WithEventCode(this, "InstallObject")
                            .WithHeader("W2042-03: SQL schema object {0} installation error:\n{1}", so.Name.Quote(), e.ToSummaryString()).Submit();
                    }

                    // Names the template class being installed, taken from _currentemplate.
                    throw new SqlSchemaInstallerException("E2042-03: schema template " + _currentemplate.GetType().FullName.SQLIDQuote() + " object " + so.Name.Quote() + " installation error.", e);
                }
            }
        }
    }
}
