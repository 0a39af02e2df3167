/*
 * Computes a SHA-256 digest of a source stream as a write task. Begin copies the source
 * asynchronously into a digest stream. The digest is stored in Result.Digest only on success, and
 * the task completes with any error.
 */
using System;
using System.IO;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Diagnostics;
using Security.Streams;
using Common;

namespace DORLERIA.Streams.IO.Write
{
	public class RepositoryDigestTask : RepositoryWriteTask
	{
		private Stream Source { get; }

		private SHA256DigestWriteStream Destination { get; set; } = null!;

		public RepositoryDigestTask(Stream source)
		{
			Source = source;
		}

		public override void Begin()
		{
			try
			{
				Destination = new SHA256DigestWriteStream(null);
				// The source must be at position 0; otherwise Check throws and the task completes
				// with that error.
				Check(Source.Position == 0);
				Source.CopyToAsync(Destination)
					.ContinueWith(t =>
					{
						DigestCompleted(t.Exception);
					});
			}
			catch(Exception x)
			{
				SetComplete(x);
			}
		}

		private void DigestCompleted(Exception? error)
		{
			if(error == null)
			{
				Result.Digest = Destination.GetDigest();
			}
			SetComplete(error);
		}
	}
}
