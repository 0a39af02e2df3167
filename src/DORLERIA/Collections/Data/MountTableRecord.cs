/*
 * Object form of a mount-table entry, adding sequence, state, error and acting user details beyond
 * the DataSet columns.
 */
using System;
using System.Collections.Generic;

using Common;

namespace DORLERIA.Collections.Data
{
    public class MountTableRecord
    {
        public string CollectionURI;
        public string MountPath;
        public List<string> Repositories;
        public string UserName;
        public int Sequence;
        public string ManifestKind;
        public MountMode MountMode;
        public MountState MountState;
        public string MachineName;
        public string ErrorMessage;
        public DateTime FirstMounted;
        public string DisplayName;
        public string Description;
        public string ActorUserName;

        public MountTableRecord()
        { 
        }

        /// <summary>
        /// Shallow copy: the clone shares the Repositories list with the original.
        /// </summary>
        public MountTableRecord Clone()
        {
            return (MountTableRecord)this.MemberwiseClone();
        }
    }
}
