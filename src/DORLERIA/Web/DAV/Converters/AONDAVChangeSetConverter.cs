using System;
using System.Collections.Generic;
using System.IO;

using Communication.Interfaces;
using Communication.Server.DAV;

using DORLERIA.Changes;
using DORLERIA.Collections;

namespace DORLERIA.Web.DAV.Converters
{
    /// <summary>
    /// Writes the DAV XML of one object to a stream: the multistatus of a change-set read at the
    /// object's path (property format), or the lock discovery of its locks.
    /// </summary>
    internal class AONDAVChangeSetConverter
    {
        private DAVContentFormat _format = new DAVPropFindFormat();

        public AONDAVObject Info { get; }

        public AONDAVChangeSetConverter(AONDAVObject info)
        {
            Info = info ?? throw new ArgumentNullException(nameof(info));
        }

        public AONDAVChangeSetConverter WithFormat(DAVContentFormat format)
        {
            _format = format ?? _format;
            return this;
        }

        public void Convert(ChangeSet cs, Stream destination)
        {
            if (!(_format is DAVPropFindFormat))
            {
                throw new NotSupportedException("E4329-04: DAV format [" + _format.GetType().Name + "] was not supported.");
            }

            new AONDAVChangeSetConverter4329()
                .WithBaseURI(Info.Path)
                .Convert(cs)
                .Save(destination);
        }

        public void ConvertLocks(Stream destination, IEnumerable<ILockHandle> locks)
        {
            AONDAVLockDiscoveryConverter.Convert(locks).Save(destination);
        }
    }
}
