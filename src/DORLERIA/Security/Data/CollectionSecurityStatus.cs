using System;
using DORLERIA.Publications.Data;
using DORLERIA.Security.Collections;

namespace DORLERIA.Security.Data
{
    /// <summary>
    /// provides the collection security status block
    /// </summary>
    public class CollectionSecurityStatus
    {
        /// <summary>
        /// flag indicating the CPK is available
        /// </summary>
        public bool IsAvailable;

        /// <summary>
        /// the search result
        /// </summary>
        public PublicationSearchResult SearchResult;

        /// <summary>
        /// the publication header
        /// </summary>
        internal PublicationManifestHeader Publication;

        /// <summary>
        /// the CPK
        /// </summary>
        internal CollectionProtectionKey CPK;

        /// <summary>
        /// the error
        /// </summary>
        public Exception Error;
    }

}
