/*
 * Mutable set of mount options that a collection entry clones and then reads to compute its path,
 * security and flags.
 */
using System.Collections.Generic;

using Common;

using global::Security.Context;

namespace DORLERIA.Collections.Data
{
    public class CollectionMountParameters
    {
        [ObjectDebugCompact]
        public ISecurityContext Security;
        public List<string> Repositories;
        public string MountPath;
        public bool CreateIf;
        public string ConnectionString;
        public string ContainerFile;
        public bool IsHidden;
        public bool IsPersistent;
        public bool IsDefaultDocument;
        public bool IsDefaultApplication;
        public bool IsReadOnly;
        public bool DisableAggregation;
        public CollectionMountParameters()
        {
        }

        public CollectionMountParameters(string filename)
        {
            MountPath = filename;
        }

        /// <summary>
        /// Shallow copy: the clone shares the Repositories list and the Security reference with the
        /// original, so once the list exists, WithRepository on either object changes both.
        /// </summary>
        public CollectionMountParameters Clone()
        {
            return (CollectionMountParameters)this.MemberwiseClone();
        }

        /// <summary>
        /// Creates the list on first use, appends without checking for duplicates, and returns this
        /// instance for chaining.
        /// </summary>
        public CollectionMountParameters WithRepository(string uri)
        {
            this.Repositories = this.Repositories ?? new List<string>();
            this.Repositories.Add(uri);

            return this;
        }
    }
}
