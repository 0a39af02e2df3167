/*
 * Handles DELETE: a missing resource gives 404, then preconditions and locks are checked before
 * the file system deletes it, and the summary is traced whether or not an error occurred.
 */
using System;

using Common;

using Communication;
using Communication.Interfaces;
using Communication.Server.DAV.Abstract;

namespace Communication.Server.DAV.Actions
{
	internal class DAV_DELETE : DAVAction
	{
		public DAV_DELETE(DAVContext davc)
			: base(davc)
		{
		}

		public override void Execute()
		{
			Exception error = null;
			try
			{
				IDAVObject info = Info;
				if (!info.IsExisting)
				{
					throw new DAVException(404);
				}
				CheckPreconditionsAndLocks(info, checkLock: true);
				FileSystem.Delete(info);
			}
			catch (Exception ex)
			{
				error = ex;
				throw ex.PreserveStackTrace();
			}
			finally
			{
				TraceSummary("DELETE", error, Array.Empty<object>());
			}
		}
	}
}
