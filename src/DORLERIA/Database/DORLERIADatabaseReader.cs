/*
 * Reads a collection's change records from the database through stored procedures and rebuilds
 * them into a ChangeSet tree. Read turns ReadOptions into QueryParameters, uses CanTraverse to
 * confirm that every prefix of the requested path exists, loads the collection's repository
 * bindings, and then streams rows from the collection read procedure. A stack of entries mirrors
 * the path of the last placed row, and a row is placed only when its parent is already on that
 * stack. Each placed row becomes a Change built by ParseChange, and any stream content in it gets
 * a repository from the resolver set by WithRepositoryResolver.
 */
using System;
using System.Text;
using System.Data;
using System.Collections.Generic;
using System.Linq;

using Common;
using Common.Collections;
using Common.Data;

using DORLERIA.Diagnostics;
using DORLERIA.Database.Results;
using DORLERIA.Content.Streams;
using DORLERIA.Changes;
using DORLERIA.Extensions;

namespace DORLERIA.Database
{
    using DORLERIA.Database.Abstract;
    using DORLERIA.Interfaces;
    using DORLERIA.Content;

    /// <summary>
    /// Represents database read operations.
    /// </summary>
    public class DORLERIADatabaseReader: AONDBObject
    {
        /// <summary>
        /// Maps a repository URI to a repository object. AssociateRepository calls it without a
        /// null check whenever a row carries content, so it must be set through
        /// WithRepositoryResolver before such rows are read.
        /// </summary>
        protected Func<string, object> RepositoryResolver { get; private set; }

        public DORLERIADatabaseReader()
        { }

        /// <summary>
        /// Read tracing is on when the AONDBReadTraceFlag class trace is enabled; derived classes
        /// may override either switch.
        /// </summary>
        protected virtual bool ShowReading { get { return ClassTrace.IsTraceEnabled(typeof(AONDBReadTraceFlag)); } }
        protected virtual bool ShowReadSQL { get { return false; } }

        /// <summary>
        /// Writes one trace line for a record: the kind marker ('|' for a raw row, '*' for a placed
        /// change), the container, incarnation and change times in round-trip format, the padded
        /// kind and the item path.
        /// </summary>
        private void TraceRecord(ChangeRecord record, string kind, object data)
        {
            bool show = this.ShowReading;
            Trace(show
                , string.Concat(new string[] { "M4298-10: DORLERIA database READ ", 
                    kind,  " ", 
                    record.ContainerTime.ToString("O"), " ",
                    record.Incarnation.ToString("O"), " ",
                    record.ChangeTime.ToString("O"), " ",
                    record.Kind.ToString().PadRight(12), " ",
                    record.ItemPath?.ToPath() })
            , data);
        }

        /// <summary>
        /// Specifies a delegate function that resolves a repository from its URI.
        /// This is used during the parsing of a database response to reate a structure
        /// that contains the repository which is needed for accessing content originating
        /// from a repository. This allows content to access repository on its own.
        /// </summary>
        /// <param name="resolver">A delegate function that resolves a repository object (the returned object)
        /// from the repository URI (the argument).</param>
        /// <returns></returns>
        public DORLERIADatabaseReader WithRepositoryResolver(Func<string, object> resolver)
        {
            // Returns this reader so the call can be chained after construction.
            this.RepositoryResolver = resolver;
            return this;
        }

        /// <summary>
        /// Reads the change records of a collection through the DORLERIA_P_CollectionRead procedure
        /// and builds a change set from them.
        /// </summary>
        public ChangeSet Read(DbCommandContext db, string colluri, ReadOptions query)
        {
            // A null query reads with default options; the translated parameters drive both the
            // path check and the procedure arguments.
            query = query ?? new ReadOptions();
            QueryParameters parameters = TranslateQuery(query);
            var changeset = ChangeSetFactory.CreateChangeSet();

            // If some prefix of the requested path is missing, an empty change set is returned
            // without bindings and without a collection read.
            if (CanTraverse(db, parameters, colluri) == false)
            {
                return changeset;
            }

            changeset.BindingSource = ReadRepositoryBindings(db, colluri);

            {
                db.PrepareProcedure("DORLERIA_P_CollectionRead");

                db.AddParameter("CollectionURI", colluri);
                db.AddParameter("ItemPathPrefix", parameters.ItemPathPrefix);
                db.AddParameter("IncludeDeleted", parameters.IncludeDeleted); //N.B.: SP as Boolean bound to Number(1,0).
                db.AddParameter("MinDepth", parameters.MinDepth);
                db.AddParameter("MaxDepth", parameters.MaxDepth);
                db.AddParameter("TrimLength", parameters.TrimLength);

                TraceSP(ShowReading, db, null, "("+colluri+", "+parameters.ItemPathPrefix+")");
                using (IDataReader reader = db.Command.ExecuteReader())
                {
                    // Index 0 holds the root entry, and index 1+k holds the entry for segment k of
                    // the last placed path; after placing a/b the stack is [$, a, b].
                    var stack = new List<StackEntry>();
                    stack.Add(new ChangeSetEntry(changeset));

                    // Loops over every result set the procedure returns; rows from all sets feed
                    // the same stack.
                    for (; ; )
                    {
                        while(reader.Read())
                        {
                            ChangeRecord record = ReadChangeRecord(reader);
                            TraceRecord(record, "|", record.ToDebugString());

                            (int n, int i) = (record.ItemPath.Count, 0);
                            // Rows with an empty item path fail this check.
                            DORLERIADatabaseReader.Check(0 < n);
                            // Counts i, the number of leading segments of the row's path that
                            // match the stack, comparing path[k] with stack[1+k] and stopping at
                            // the top of the stack.
                            for(; i < n && 1+i < stack.Count; i++)
                            {
                                if (record.ItemPath[i] != stack[1+i].Name) { break; }
                            }
                            DORLERIADatabaseReader.Check(i <= n);

                            // Only two cases are handled: the parent path is fully matched (i ==
                            // n-1), or the row repeats the last path (i == n). A row more than one
                            // level below the matched stack is skipped, so parents must arrive
                            // before their children. Example: stack [$, a, b] and row a/c give i =
                            // 1 and n = 2; the stack is cut to [$, a] and c is added under a.
                            if (i + 1 >= n)
                            {
                                // Backtracking...
                                stack = stack.Take(1 + i).ToList();
                                // After trimming, the top entry is the parent for a new change, or
                                // the entry for the same path when the row is a repeat.
                                var last = stack.Last();

                                // M4283-08: DORLERIA interprets the gap between the last record and the current record
                                if (i < n)
                                {
                                    // If the record is different in Incarnation, close the current stack to be repopulated with the current record.
                                    if (last.Container is Change changeCurrent && changeCurrent.Incarnation is { } inc && inc != record.ContainerTime)
                                    {
                                        // The row is dropped when its container time differs from
                                        // the parent change's incarnation; the stack stays trimmed
                                        // to that parent.
                                        continue;
                                    }

                                    Change change = null; // The end of the change chain.
                                    // Builds the changes for the unmatched tail, deepest first:
                                    // the deepest name gets the record's data from ParseChange,
                                    // and each outer name wraps the previous change through
                                    // PrependPath.
                                    var chainRev = new List<Change>();
                                    foreach (var name in record.ItemPath.Skip(i).Reverse())
                                    {
                                        if (change == null)
                                        {
                                            change = ParseChange(record, name, query.ContentSource);
                                        }
                                        else
                                        {
                                            change = change.PrependPath(name);
                                        }
                                        chainRev.Insert(0, change); // Basically to reverse the order of the chain (from chainRev).
                                    }

                                    TraceRecord(record, "*", change.ToDebugString(0));
                                    // Only the outermost change of the chain is attached to the
                                    // parent; the inner changes hang from it.
                                    last.Container.AddElement(change);

                                    // Push the chainRev from the first to the last (opposite of chainRev).
                                    foreach (var c in chainRev)
                                    {
                                        stack.Add(new ChangeEntry(c));
                                    }

                                    // The row's repository goes on the deepest new entry, which is
                                    // the change for the row's own path.
                                    stack.Last().AddRepository(record.RepositoryURI);
                                }
                                else
                                {
                                    // N.B.: Found the exact change record inside of the current entry, 
                                    //  add the record's repository to the entry.
                                    Check(false == query.IncludeHistory, "E4188-02: TODO: implement DORLERIA history reading.");

                                    // A repeated path adds the row's repository only when its
                                    // incarnation and change time match the change already placed.
                                    // This way one change reported for several repositories
                                    // gathers each of their URIs, and any other repeated row is
                                    // ignored.
                                    if (last is ChangeEntry entry)
                                    {
                                        var change = entry.Change;

                                        if (   change?.Incarnation == record.Incarnation 
                                            && change?.ChangeTime == record.ChangeTime)
                                        {
                                            last.AddRepository(record.RepositoryURI);
                                        }
                                    }
                                }
                                // After handling, the stack below the root must spell exactly the
                                // row's path.
                                DORLERIADatabaseReader.Check(stack.Skip(1).Select(e => e.Name).ToPath() == record.ItemPath.ToPath());
                            }
                        }
                        // Stops when no further result set remains.
                        if (!reader.NextResult()) break;
                    }
                }

                // Deleted changes are filtered out here only when IncludeDeleted is false, which
                // matches the 0 that TranslateQuery passes to the procedure.
                if (false == query.IncludeDeleted)
                {
                    changeset = changeset.Filter(e => e.Change.Kind != Template.delete, false);
                }

                // Dumps the options, the command and the resulting change set when verbose output
                // or either read switch is on.
                if (this.Verbose || this.ShowReading || this.ShowReadSQL)
                {
                    Log.CreateDebug()
                       .WithHeader("[" + this.ToString().PadRight(30) + "] M4184-10: DORLERIA collection SQL "
                           + (colluri + "/" + parameters.Path.ToPath()).Quote() + ":")
                       .WithFormattedData(query)
                       .WithData(db.ToDebugString())
                       .WithData(changeset.ToDebugString())
                       .Submit();
                }
            }

            return changeset;
        }

        /// <summary>
        /// Collects the repository URIs from column 1 of each row of the bindings procedure, in row
        /// order. Returns null, not an empty set, when the procedure yields no rows.
        /// </summary>
        private OrderedSet<string> ReadRepositoryBindings(DbCommandContext db, string colluri)
        {
            string repouri;
            OrderedSet<string> bindings = null;
            {
                db.PrepareProcedure("DORLERIA_P_CollectionBindings");
                db.AddParameter("CollectionURI", colluri);

                TraceSP(ShowReading, db, null, "("+colluri+")");
                using (IDataReader reader = db.Command.ExecuteReader())
                    while(reader.Read())
                    {
                        repouri = reader.ReadString(1);

                        bindings = bindings ?? new();
                        bindings.Add(repouri);
                    }
            }
            return bindings;
        }

        /// <summary>
        /// Checks level by level, through the DORLERIA_P_CollectionTraverse procedure, that the
        /// path of the query can be traversed in the collection.
        /// </summary>
        private bool CanTraverse(
            DbCommandContext db,
            QueryParameters qp,
            string colluri)
        {
            bool result = true;
            // Paths of zero or one segment are not checked and count as traversable.
            if (1 < qp.Path.Length)
            {
                DateTime containertime = default;
                // Each level checks one more segment, so a three-segment path is looked up as its
                // one-, two- and three-segment prefixes. Each lookup passes the container time
                // returned for the previous level, and the first lookup passes the default.
                foreach (int level in Enumerable.Range(1, qp.Path.Length))
                {
                    string path = qp.Path.Take(level).ToPath();
                    {
                        db.PrepareProcedure("DORLERIA_P_CollectionTraverse");
                        {
                            db.AddParameter("CollectionURI", colluri);
                            db.AddDateTimeParameter("ContainerTime", containertime);
                            db.AddParameter("ItemPath", path);
                            TraceSP(false, db, null, "("+colluri+", "+path+")");
                        }

                        using (IDataReader reader = db.Command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // Column 0 of the first row becomes the container time for the
                                // next level's lookup.
                                containertime = reader.ReadDateTime(0, false);
                                continue;
                            }
                            else
                            {
                                // The first missing level logs a warning, stops the walk and makes
                                // Read return an empty change set.
                                Warning(
                                      ShowWarnings
                                    , "B4967-11: traverse path " + path.Quote() + " not found."
                                    , Log.GetStackTrace()
                                );
                                result = false;
                                break;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Converts read options into the procedure arguments and the split path used by
        /// CanTraverse.
        /// </summary>
        private QueryParameters TranslateQuery(ReadOptions options)
        {
            options = options ?? new ReadOptions();

            var qp = new QueryParameters();

            qp.Path = options.Path ?? AONDBObject.EmptyPath;
            qp.ItemPathPrefix = qp.Path.ToPath();
            // Any value other than false requests deleted rows, passed as the numeric flag the
            // procedure expects.
            qp.IncludeDeleted = options.IncludeDeleted != false ? 1 : 0;

            int path_length = qp.Path.Length;

            // With IncludeSelf the read starts one level higher so that the node at the path
            // itself is returned; the result is never below depth 0.
            qp.MinDepth = options.IncludeSelf ? path_length - 1 : path_length;
            qp.MinDepth = Math.Max(0, qp.MinDepth);

            // TrimLength is the character length of the path text: for the first MinDepth segments
            // with IncludeSelf, or for the whole path without it.
            qp.TrimLength
                = (options.IncludeSelf ? qp.Path.Take(qp.MinDepth).ToPath() : qp.Path.ToPath()) // Take how many levels into account.
                  .Length;

            // The depth span is capped at 256 levels, and MaxDepth is counted from MinDepth.
            // Example: path a/b with IncludeSelf and no MaximumDepth gives MinDepth 1, a
            // TrimLength equal to the length of the path text for a, and MaxDepth 257.
            int maxdepth = options.MaximumDepth ?? Int32.MaxValue;
            maxdepth = Math.Min(maxdepth, 256);

            qp.MaxDepth = qp.MinDepth + maxdepth;

            return qp;
        }

        /// <summary>
        /// Maps one result row to a ChangeRecord by fixed column position: 1 path, 2 kind, 3
        /// incarnation, 4 change time, 5 digest, 6 repository URI, 7 stream locator, 8 author, 9
        /// file size, 10 container time, 11 RTS, 12 depth, 13 aggregation flag. Column 0 is not
        /// read.
        /// </summary>
        public static ChangeRecord ReadChangeRecord(IDataReader reader)
        {
            var record = new ChangeRecord()
            {
                Kind = ReadKind(reader, 2),
                ItemPath = ReadPath(reader, 1).ToList(),
                Incarnation = reader.ReadDateTime(3),
                ChangeTime = reader.ReadDateTime(4),
            };
            // These nullable columns become null instead of failing the read.
            record.OriginalDigest = reader.IsDBNull(5) ? null : reader.ReadBinary(5);
            record.RepositoryURI = reader.IsDBNull(6) ? null : reader.ReadString(6);
            record.StreamLocator = reader.IsDBNull(7) ? null : reader.ReadBinary(7);
            record.Author = reader.ReadString(8);
            record.FileSize = reader.IsDBNull(9) ? null : (long?)reader.GetInt64(9);
            record.ContainerTime = reader.ReadDateTime(10, true);
            record.RTS = reader.ReadDateTime(11);
            record.Depth = reader.ReadInt32(12, true);
            // Any non-zero value marks the content as aggregated.
            record.IsAggregated = reader.ReadInt32(13, true) != 0;
            return record;
        }

        private static Template ReadKind(IDataReader reader, int colindex)
        {
            // A null kind column yields Template.invalid.
            return reader.IsDBNull(colindex) ? Template.invalid : (Template)reader.ReadInt32(2);
        }

        private static IEnumerable<string> ReadPath(IDataReader reader, int colindex)
        {
            // A null path yields no segments, which Read then rejects with its non-empty path
            // check.
            return reader.IsDBNull(colindex) ? Array.Empty<string>() : PathBuilder.Parse(reader.ReadString(colindex));
        }

        #region Change Parsing

        /// <summary>
        /// Stream content is built only when the row has a digest and a stream locator; otherwise
        /// the change carries null content.
        /// </summary>
        private Change ParseChange(ChangeRecord record, string name, IDynamicContentSource source)
        {
            IStreamContent content = null;
            if (record.OriginalDigest != null)
            {
                var sc = ParseStreamLocator(record, source);

                if (sc != null) // M5453-01: There is no guarantee because the file might not be uploaded yet.
                {
                    // Content that was found is bound to the repository the resolver returns for
                    // the row's repository URI.
                    content = AssociateRepository(sc, record.RepositoryURI);
                }
            }

            return ParseChange(record, name, content);
        }

        /// <summary>
        /// Builds the radical change from the record's kind, timestamps, author and RTS ticks, then
        /// gives it the name through the factory.
        /// </summary>
        public static Change ParseChange(ChangeRecord record, string name, IStreamContent content)
        {
            var change = new ChangeRadical(
                 record.Kind
                , record.Incarnation
                , record.ChangeTime
                , content
                , record.Author
                , record.RTS.Ticks
            );

            return ChangeSetFactory.Change(name, change);
        }

        private IStreamContent AssociateRepository(IStreamContent content, string uri)
        {
            // If the resolver returns null, the content is left without a selected repository.
            var repository = this.RepositoryResolver(uri);
            if (repository != null)
            {
                content.SetSelectedRepository(repository);
            }
            return content;
        }

        public static IStreamContent ParseStreamLocator(ChangeRecord record, IDynamicContentSource source = null)
        {
            return ParseStreamLocator(record.OriginalDigest, record.FileSize, record.StreamLocator, record.IsAggregated, source);
        }

        /// <summary>
        /// Decodes the locator bytes as UTF-8 text and stores it with the digest, size and
        /// aggregation flag; a null locator gives null content.
        /// </summary>
        public static IStreamContent ParseStreamLocator(byte[] digest, long? filesize, byte[] locator, bool isaggregate, IDynamicContentSource source)
        {
            IStreamContent result = null;
            if (locator != null)
            {
                var text = Encoding.UTF8.GetString(locator);
                result = new StaticStreamContent(digest, filesize, text, isaggregate)
                    .WithContentSource(source);
            }
            return result;
        }

        /// <summary>
        /// Abstracts the difference between Change and ChangeSet which are not related with inheritance.
        /// </summary>
        abstract class StackEntry
        {
            /// <summary>
            /// Read compares Name with path segments; Container receives child changes and
            /// repository URIs.
            /// </summary>
            public readonly string Name;
            public IChangeContainer Container { get; private set; }
            /// <summary>
            /// True only when the container is a Change whose kind is delete.
            /// </summary>
            public bool IsDeleted { get { return Template.delete == (Container as Change)?.Kind; } }
            public StackEntry(IChangeContainer cset, string name)
            {
                this.Container = cset;
                this.Name = name;
            }
            public override string ToString()
            {
                return this.GetType().Name + "(" + Name + ")";
            }
            /// <summary>
            /// The repository URI "." is never recorded on the container.
            /// </summary>
            public void AddRepository(string argument)
            {
                // N.B.: E4162-04: Do not persist internal repository used for signalling.
                if ("." != argument)
                {
                    this.Container.WithRepository(argument);
                }
            }
        }

        /// <summary>
        /// Holds the procedure arguments produced by TranslateQuery, plus the split request path
        /// used by CanTraverse.
        /// </summary>
        class QueryParameters
        {
            public string[] Path;
            public string ItemPathPrefix;
            public int IncludeDeleted;
            public int MinDepth;
            public int MaxDepth;
            public int TrimLength;
            public QueryParameters()
            {
            }
        }

        /// <summary>
        /// Root entry wrapping the result change set; it sits at stack index 0, and its name "$" is
        /// never compared with path segments.
        /// </summary>
        class ChangeSetEntry : StackEntry
        {
            public ChangeSetEntry(ChangeSet cset)
                : base(cset, "$")
            { }
        }

        /// <summary>
        /// Entry for a placed Change, kept typed so that repeated rows can compare incarnation and
        /// change time.
        /// </summary>
        class ChangeEntry: StackEntry
        {
            public Change Change { get; }
            public ChangeEntry(Change change)
                : base(change, change.Name)
            {
                this.Change = change;
            }
        }
        #endregion
    }
}
