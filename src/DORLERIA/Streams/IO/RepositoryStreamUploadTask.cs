/*
 * Uploads one stream from the local stream cache to a repository service as an I/O task, so
 * IoDispatcher queues it. Begin starts the async Work and attaches WorkCompleted, which completes
 * the task with the exception of the faulted Work task, if any. Failures are logged as warnings.
 * With NoThrow, the error is kept in Result.Error and the task completes without an exception.
 * Otherwise the error is rethrown and reaches SetComplete.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DORLERIA.Streams.Diagnostics;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using Common;
using Security.Context;

namespace DORLERIA.Streams.IO
{
	public class RepositoryStreamUploadTask : RepositoryTask<RepositoryUploadResult>
	{
		public override bool IsIO => true;

		protected IRepositoryLocator Repository { get; }

		protected byte[] StreamKey { get; }

		protected ISecurityContext? Security { get; }

		private bool NoThrow { get; }

		protected DORLERIA.Repositories.Data.RepositoryRetentionParameters? Retention { get; }

		public RepositoryStreamUploadTask(IRepositoryLocator locator,byte[] streamkey,ISecurityContext? security = null,bool nothrow = false,DORLERIA.Repositories.Data.RepositoryRetentionParameters? retention = null)
		{
			Repository = locator;
			Retention = retention;
			StreamKey = streamkey;
			Security = security;
			NoThrow = nothrow;
			// The key is stored up front, so even a failed result names its stream.
			base.Result.StreamKey = streamkey;
		}

		public override void Begin()
		{
			Work().ContinueWith(WorkCompleted);
		}

		private async Task Work()
		{
			Exception? error = null;
			try
			{
				Repository.GetRepositoryService(out DORLERIA.Repositories.IStreamRepositoryAsync service,Security);
				using(var stream = Manager.LocalStreamCache.Get(StreamKey)!)
				{
					// This is set before Put, so it stays true even when the upload itself fails.
					Result.FoundInLSR = true;
					await service.Put(stream,Retention);
				}
			}
			catch(FileNotFoundException x)
			{
				Warning(true,"M5014-10: stream " + StreamKey.To20String() + " content not found in LSR:",x);
				error = x.PreserveStackTrace();
			}
			catch(WebException x)
			{
				Warning(true,"M5014-10: stream " + StreamKey.To20String() + " upload request rejected (" + x.Status + ", " + (x.Response as HttpWebResponse)?.StatusCode + "):",x);
				error = x.PreserveStackTrace();
			}
			catch(Exception x)
			{
				Warning(true,"M4374-59: repository " + Repository.Location.Quote() + " stream upload failed [" + x.GetType().Name + "]:",x);
				error = x.PreserveStackTrace();
			}
			if(error != null)
			{
				if(NoThrow)
				{
					Result.Error = error;
				}
				else
				{
					// Rethrowing faults the Work task, so WorkCompleted passes this error wrapped
					// in an AggregateException.
					throw error;
				}
			}
			else
			{
				Result.Success = true;
			}
		}

		private void WorkCompleted(Task task)
		{
			SetComplete(task.Exception);
		}
	}
}
