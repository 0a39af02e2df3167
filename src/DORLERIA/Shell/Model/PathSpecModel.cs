/*
 * Describes a shell path as a string plus its segments, with flags for local and relative paths.
 * Segments are either parsed lazily from the string or taken as given and joined into the string.
 * The static helpers build new instances from segments, so their results carry the local flag but
 * never the relative flag.
 */
using DORLERIA.Streams.Data;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace DORLERIA.Shell.Model
{
    using Common;

    public class PathSpecModel
    {
        public PathSpecModel()
        {
            this.PathString = string.Empty;
            _segments = new Lazy<string[]>(()=>Array.Empty<string>());
        }

        public PathSpecModel(string path, bool islocal = false)
        {
            this.PathString = path;
            this.IsLocal = islocal;
            // IsRelative is set only here; the other constructors leave it false.
            this.IsRelative = !Path.IsPathRooted(path);
            // Parsing is deferred until Segments is first read.
            _segments = new Lazy<string[]>(() => PathBuilder.Parse(this.PathString).ToArray());
        }

        public PathSpecModel(string[] segments, bool islocal = false)
        {
            this.IsLocal = islocal;
            _segments = new Lazy<string[]>(() => segments);
            // Reading Segments here resolves the lazy value at once, so the string is built during
            // construction.
            this.PathString = Segments.ToPath();
        }

        public static PathSpecModel FromPath(IEnumerable<string> segments, bool islocal = false)
        {
            return new PathSpecModel(segments.ToArray(), islocal);
        }

        public static PathSpecModel GetContainer(PathSpecModel source)
        {
            var countmax = source.Segments.Length;

            if (0 >= countmax)
            {
                // An empty path is its own container, and the same instance is returned.
                return source;
            }
             
            var countshr = countmax - 1;
            // The container of a/b/c is a/b; the result keeps the source's local flag and is relative by default.
            return PathSpecModel.FromPath(source.Segments.Take(countshr), islocal: source.IsLocal);
        }

        public static PathSpecModel Combine(PathSpecModel root, PathSpecModel rpath)
        {
            // A right-hand path built from segments or by the default constructor has IsRelative
            // false and is returned unchanged.
            if (!rpath.IsRelative)
            {
                return rpath;
            }

            return FromPath(root.Segments.Concat(rpath.Segments), islocal: root.IsLocal);
        }

        /// <summary>
        /// No relative check is made here: root ["a"] combined with "b" and "c" gives
        /// ["a","b","c"].
        /// </summary>
        public static PathSpecModel Combine(PathSpecModel root, params string[] segments)
        {
            return FromPath(root.Segments.Concat(segments), islocal: root.IsLocal);
        }

        private readonly Lazy<string[]> _segments;

        public string PathString
        {
            get;
        }

        public string FileName => Path.GetFileName(this.PathString);

        public string[] Segments => _segments.Value;

        public bool IsLocal
        {
            get;
        }

        public bool IsRelative
        {
            get;
        }
        public override string ToString()
        {
            // For a local path "x" this gives "PathSpecModel(local:x)".
            return this.GetType().Name+"("+(this.IsLocal?"local:":"dorleria:")+this.PathString+")";
        }

    }
}
