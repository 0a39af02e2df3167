using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Changes
{
    /// <summary>
    /// simple type to distinguish an attribute name from a name.
    /// </summary>
    public class AttributeName
    {
        public readonly String PathName;
        public readonly String FileName;

        /// <summary>
        /// The private constructor keeps the rule that PathName starts with ":$" and that FileName
        /// is PathName without that two-character prefix.
        /// </summary>
        AttributeName(String pathname)
        {
            if(!pathname.StartsWith(":$")) { throw new ArgumentException("Invalid [AttributeName] argument; pathname must start with ':$'."); }
            PathName = pathname;
            FileName = pathname.Substring(2);
        }

        /// <summary>
        /// create an AttributeName, from a file name. (as opposed to an AttributeName created from a path name).
        /// </summary>
        /// <param name="filename">name of file to use as the attribute name.</param>
        public static AttributeName FromFileName(string filename)
        {
            if(!NameValidation.ValidateFileName(filename))
                { throw new ArgumentException("Invalid [AttributeName] argument; must conform to filename."); }

            // For example "size" gives PathName ":$size" and FileName "size".
            return new AttributeName(":$" + filename);
        }

        public static AttributeName FromPathName(IEnumerable<string> path)
        {
            // Only the last path element is used; it must already carry the ":$" prefix or the
            // constructor throws. An empty path throws from Last().
            return new AttributeName(path.Last());
        }

        public override string ToString()
        {
            return "AttributeName(" + PathName + ")";
        }
    }
}
