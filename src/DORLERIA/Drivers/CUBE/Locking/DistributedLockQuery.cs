/*
 * Decides whether the request in Parent currently holds its lock by paging forward through the
 * anchor's lock attachments in insert order. Expired attachments are skipped. The first one whose
 * content key equals the request's token grants the lock. Shared-index attachments before it are
 * tolerated only for a non-exclusive request, and any other live attachment means the lock is not
 * held.
 */
using DRATAVEL.Data;
using Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace DORLERIA.Drivers.CUBE.Locking
{
	class DistributedLockQuery
	{
		public DistributedLockRequest Parent { get; }
		public DRATAVEL.IBRIRORIOClient Client => Parent.Client;

		public DistributedLockQuery(DistributedLockRequest parent)
		{
			this.Parent = parent;
		}

		public override string ToString()
		{
			return GetType().Name;
		}

		/// <summary>
		/// Calls to this method are removed unless the VERBOSE symbol is defined.
		/// </summary>
		[Conditional("VERBOSE")]
		protected void Trace(bool condition, string message, params object[] data)
		{
			if (condition)
				Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}

		private QueryRequest BuildQueryRequest()
		{
			return new QueryRequest(Parent.AnchorKey).WithParameters(new QueryParameters
			{
				ContentType = Parent.LockContentType,
				Direction = QueryDirection.Forward,
				Fetch = (int)(QueryFetch.ShowDetails
					| QueryFetch.ShowSignatures)
			});
		}

		private bool IsCompatibleMode(string index)
		{
			return !Parent.Exclusive && index == "S";
		}

		private bool IsEqualToken(byte[] key) => ByteArrayComparer.CompareS(key, Parent.Token) == 0;

		/// <summary>
		/// Each page resumes after the insert time of the last attachment seen, until the token or
		/// a blocker is found or a page comes back empty. For example, with a 60-second lifetime,
		/// an attachment inserted 90 seconds before now is skipped.
		/// </summary>
		public async Task<bool> IsLockHeld()
		{
			DateTime after = default;

			var incompatible = false;
			var now = DateTime.UtcNow;
			var granted = false;
			var index = 0;
			var query = this.BuildQueryRequest();
			do
			{
				query.Parameters.After = after;

				var attachments = (await this.Client.Query(query)).Attachments ?? new List<AttachResult>();
				var anyAttachment = false;

				foreach (var attachment in attachments)
				{
					anyAttachment = true;
					after = attachment.InsertTime;
					if (attachment.InsertTime.AddSeconds(Parent.MaximumLockLifeTime) < now)
					{
						continue; // NOTE: dead lock, ignore
					}
					else if (IsEqualToken(attachment.ContentKey))
					{
						granted = true;
						break;
					}
					else if (IsCompatibleMode(attachment.ContentIndex))
					{
						index++;
					}
					else
					{
						incompatible = true;
						break;
					}
				}

				if (!anyAttachment)
					break;
			}
			while (!(granted | incompatible));

			return granted;
		}


	}

}
