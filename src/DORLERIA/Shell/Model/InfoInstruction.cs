/*
 * Reports metadata for shell paths: Parse turns tokens into path specs, and Execute builds an
 * InfoRecord for each one through GetInfo and prints it with the debug formatter. GetInfo combines
 * the projector's Stats record, the collection URI for non-local paths and file-system times for
 * local ones. ExecutePath is a more detailed report that also resolves a stream's source locator
 * and prints collection details, throwing when the object is not found.
 */
using DORLERIA.Changes;
using DORLERIA.FileSystems;
using DORLERIA.Publications;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Streams;
using DORLERIA.Streams.Data;

using Common;

using System;
using System.Collections.Generic;
using System.IO;

namespace DORLERIA.Shell.Model
{
    [CommandName("info")]
    public class InfoInstruction : InstructionModel
    {

        /// <summary>
        /// Filled by Parse in token order; each entry carries the local flag that was in effect
        /// when its token was read.
        /// </summary>
        public List<PathSpecModel> PathList
        {
            get;
        }

        public static InfoInstruction Parse(IEnumerable<string> tokens)
        {
            var local = false;
            var model = new InfoInstruction();

            foreach (var token in tokens)
            {
                // The local flag is sticky: for "a -l b c -l- d", b and c are local while a and d
                // are not. Any other option throws.
                if (token.StartsWith("-"))
                {
                    switch (token)
                    {
                        case "-l":
                        case "--local":
                            local = true;
                            break;
                        case "-l-":
                            local = false;
                            break;
                        default:
                            throw new ArgumentException($"E5261-07: option {token.Quote()} was not supported.");
                    }
                }
                else
                {
                    model.PathList.Add(new PathSpecModel(token, local));
                }
            }

            return model;
        }

        public InfoInstruction()
        {
            this.PathList = new List<PathSpecModel>();
        }

        public override void Execute(IInstructionContext ic)
        {

            foreach (var path in PathList)
            {
                var info = GetInfo(ic, path);

                if (null != info)
                {
                    // Each path's result is printed separately, headed by the quoted path string.
                    ic.Print("D5261-08: Object Information "+path.PathString.Quote()+":\n"+ObjectDebugFormatter.ToDebugString(info), Common.LogSeverity.unspecified);
                }
            }
        }

        private InfoRecord GetInfo(IInstructionContext ic, PathSpecModel path)
        {

            // 1) determine projector and set path
            var projector = ic.GetProjector(path.IsLocal);
            DORLERIA.Collections.ICollectionManagerEntry collection = null;

            // Only non-local paths open a collection, from the path segments with ancestor set,
            // and this happens before Stats is called.
            if (!path.IsLocal)
            {
                collection = ic.Collections.OpenCollection(path.Segments, ancestor: true);
            }

            var entry = new InfoRecord();

            entry.Path = path.PathString;

            {
                // When Stats returns null, the record keeps only Path and, for non-local paths,
                // CollectionURI; the nullable fields stay null.
                var change = projector.Stats(path.PathString);

                if (null != change)
                {
                    entry.IncarnationTime = change.Incarnation;
                    entry.ChangeTime = change.ChangeTime;
                    entry.Kind = change.Kind;

                    // FileSize is filled only when the change's content is stream content; other
                    // kinds of content leave it null.
                    if (change.Content is IStreamContent streamcontent)
                    {
                        entry.FileSize = streamcontent.FileSize;
                    }
                }
            }

            if (null != collection)
            {
                entry.CollectionURI = collection.CollectionURI;
            }

            // Creation and last-write times come from the local file system only for local paths;
            // for other paths they stay at default(DateTime).
            if (path.IsLocal)
            {
                var localinfo = new FileInfo(path.PathString);

                entry.CreationTime = localinfo.CreationTime;
                entry.LastWriteTime = localinfo.LastWriteTime;
            }

            return entry;
        }

        private void ExecutePath(IInstructionContext ic, PathSpecModel path)
        {

            // 1) determine projector and set path
            var projector = ic.GetProjector(path.IsLocal);
            var pathname = path.PathString;
            DORLERIA.Collections.ICollectionManagerEntry collection = null;

            if (!path.IsLocal)
            {
                collection = ic.Collections.OpenCollection(path.Segments, ancestor: true);
            }

            // Unlike GetInfo, a null Stats result is an error here: the else branch throws
            // FileNotFoundException.
            var change = projector.Stats(pathname);                 

            if (null != change)
            {
                var sc = change.Content as IStreamContent;

                ic.Print("-- object information " + pathname.Quote() + ":", Common.LogSeverity.unspecified);
                ic.Print(ObjectDebugFormatter.ToDebugString(new {
                    change.Kind,
                    change.Name,
                    sc?.FileSize,
                    Projector = projector.ToString(),
                }), Common.LogSeverity.unspecified);

                // The source string is resolved against the repository for "."; when that yields a
                // locator, each of its repository streams is printed.
                var sourceurl = sc?.Source;

                if (null != sourceurl)
                {
                    var locator = LocatorFormatter.FromSourceString(sourceurl, ic.GetRepository("."));

                    if (null != locator)
                    {
                        ic.Print(locator.ToDebugString(), Common.LogSeverity.unspecified);

                        var infos = new LocatorEnumerator().WithLocator(locator).GetRepositoryStreams();

                        foreach (var info in infos)
                        {
                            ic.Print(ObjectDebugFormatter.ToDebugString(info), Common.LogSeverity.unspecified);
                        }
                    }
                }

                if (null != collection)
                {
                    // Collection details include the projector type name, the master repository
                    // location when one exists, and the collection URI together with its hash from
                    // ToSHA256.
                    ic.Print(ObjectDebugFormatter.ToDebugString(new {
                        Scheme = projector.GetType().Name,
                        MasterRepository = collection.MasterRepository?.Location,
                        Collection = collection.CollectionURI,
                        CollectionHash = collection.CollectionURI.ToSHA256(),
                        Entry = collection.ToString(),
                        collection.FileName,
                        collection.IsWritable
                    }), Common.LogSeverity.unspecified);
                }
            }
            else
            {
                throw new FileNotFoundException($"E4275-10: object {pathname.Quote()} was not found.");
            }
        }

        /// <summary>
        /// Flat record handed to the debug formatter. Nullable members mark values that Stats may
        /// not supply, while the two file times are always present and hold default values for
        /// non-local paths.
        /// </summary>
        private class InfoRecord
        {
            public DateTime? IncarnationTime;
            public DateTime? ChangeTime;
            public Template Kind;
            public DateTime LastWriteTime;
            public DateTime CreationTime;
            public long? FileSize;
            public string Path;
            public string CollectionURI;
        }
    }

}
