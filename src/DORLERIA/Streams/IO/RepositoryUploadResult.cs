/*
 * Carries the outcome of one stream upload: success flag, cache hit, error and stream key.
 */
using System;

namespace DORLERIA.Streams.IO
{
	public class RepositoryUploadResult
	{
		public bool Success;
		public bool FoundInLSR;
		public Exception? Error;
		public byte[]? StreamKey;

		public RepositoryUploadResult()
		{
		}
	}
}
