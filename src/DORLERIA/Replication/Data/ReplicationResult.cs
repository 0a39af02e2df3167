/*
 * Collects the outcome of a replication run: change-set publications, LastRTS, stream and
 * attachment counts, upload results, uploads missing LSR, and the repository URI.
 */
using System;
using System.Collections.Generic;
using DORLERIA.Streams.IO;
using static Common.DigestFormatter;
using Common;

namespace DORLERIA.Replication.Data
{
	public class ReplicationResult
	{
		public List<ChangeSetPublication> Publications;
		public DateTime               LastRTS;
		public int                    NumberOfStreams;
		public int                    NumberOfAttachments;
		public List<RepositoryUploadResult>  UploadResults;
		public List<RepositoryUploadResult>  UploadsMissingLSR;
		public string RepositoryURI;

        /// <summary>
        /// Creates the list on first use, ignores a null publication, and returns this same
        /// instance so calls can be chained.
        /// </summary>
        public ReplicationResult WithPublication(ChangeSetPublication publication)
        {
            if (publication != null)
            {
                Publications = Publications ?? new List<ChangeSetPublication>();

                Publications.Add(publication);
            }

            return this;
		}
	}
}
