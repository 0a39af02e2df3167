/*
 * Carries the settings for a namespace read: a time window, a depth limit, inclusion flags, the
 * path to start from and an optional content source. The constructors leave Path non-null, either
 * empty or split from a string by PathBuilder.Parse, so readers can enumerate it without a null
 * check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DORLERIA.Content;
using DORLERIA.Namespaces;

using Common;

namespace DORLERIA.Interfaces
{
    public class ReadOptions
    {
        public DateTime? NotBefore { get; set; }
        public DateTime? NotAfter { get; set; }
        public int? MaximumDepth { get; set; }
        public bool IncludeSelf { get; set; }
        public bool IncludeDeleted { get; set; }
        public bool IncludeHistory { get; set; }
        public string[] Path { get; set; }
        public string CollectionName { get; set; }

        public IDynamicContentSource ContentSource { get; set; }


        public ReadOptions()
        {
            Path = new string[0];
        }

        public ReadOptions(string path)
        {
            Path = PathBuilder.Parse(path).ToArray();
        }

        public ReadOptions(IEnumerable<string> path)
        {
            Path = path.ToArray();
        }

        /// <summary>
        /// Copies the flags, depth and time window from other, but not CollectionName or
        /// ContentSource, which stay null. A null other gives the same state as the default
        /// constructor.
        /// </summary>
        public ReadOptions(ReadOptions    other)
        {
            if (other != null)
            {
                IncludeSelf = other.IncludeSelf;
                MaximumDepth = other.MaximumDepth;   
                IncludeHistory = other.IncludeHistory;
                IncludeDeleted = other.IncludeDeleted;
                NotBefore = other.NotBefore;
                NotAfter = other.NotAfter;
                Path = other.Path ?? new string[0];
            }
            else
            {
                Path = new string[0];
            }
        }

        /// <summary>
        /// The copy constructor runs first, and then the copied Path is replaced with the given
        /// segments.
        /// </summary>
        public ReadOptions(ReadOptions other, IEnumerable<string> path)
            :   this(other)
        {
            Path = path.ToArray();
        }

        /// <summary>
        /// MemberwiseClone copies every property, including CollectionName and ContentSource, but
        /// the clone shares this instance's Path array rather than getting its own.
        /// </summary>
        public ReadOptions Clone()
        {
            return (ReadOptions)MemberwiseClone();
        }
    }
}
