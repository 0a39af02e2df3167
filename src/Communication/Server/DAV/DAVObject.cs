using System;
using System.Web;
using Common;
using Communication.Interfaces;
using Communication.Interfaces.DAV;
using Communication.Server.DAV.Abstract;
using Communication.Server.DAV.Data;

namespace Communication.Server.DAV
{
    /// <summary>
    /// All DAV objects are files or collections.
    /// </summary>
    public abstract class DAVObject : IDAVObject
    {
        /// <summary>
        /// Untyped slot for caller state; this class never reads it.
        /// </summary>
        public object Context;

        /// <summary>
        /// Defaults describe a plain existing, writable non-collection; subclasses override what
        /// differs.
        /// </summary>
        public virtual bool IsCollection
        {
            get
            {
                return false;
            }
        }

        public virtual bool IsRoot
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The object's creation time.
        /// </summary>
        /// 
        public DateTime CreationTime { get; set; }

        public DateTime ChangeTime { get; set; }

        public string Author { get; set; }

        public string BaseURI { get; set; }

        /// <summary>
        /// The file name, or collection name if a directory object.
        /// </summary>
        public string Name { get; set; }

        public string ETag { get; set; }

        /// <summary>
        /// Path elements to the object.
        /// </summary>
        public string[] Path { get; set; }

        public virtual bool IsFile
        {
            get
            {
                return false;
            }
        }

        public virtual bool IsExisting
        {
            get
            {
                return true;
            }
        }

        public virtual bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The content MIME type, for files.
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// The content size in bytes, if known.
        /// </summary>
        /// 
        public long? FileSize { get; set; }

        /// <summary>
        /// Debug form, e.g. type name followed by the joined path elements in parentheses.
        /// </summary>
        public override string ToString()
        {
            return GetType().Name + "(" + StringExtensions.ToPath(Path) + ")";
        }
    }
}
