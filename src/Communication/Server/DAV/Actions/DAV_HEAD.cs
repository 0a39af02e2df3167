/*
 * Answers HEAD by checking only that the target exists, throwing 404 otherwise, and tracing the
 * outcome; it sets no status or headers itself.
 */
using System;

using Common;

using Communication;
using Communication.Interfaces;
using Communication.Server.DAV.Abstract;

namespace Communication.Server.DAV.Actions
{
	internal class DAV_HEAD : DAVAction
	{
		public DAV_HEAD(DAVContext davc)
			: base(davc)
		{
		}

		public override void Execute()
		{
			Exception error = null;
			try
			{
				if (!Info.IsExisting)
				{
					throw new DAVException(404, "E4330-16: file not found.");
				}
				_ = Info.FileSize.HasValue;
			}
			catch (Exception ex)
			{
				error = ex;
				throw ex.PreserveStackTrace();
			}
			finally
			{
				TraceSummary("HEAD", error, Array.Empty<object>());
			}
		}
	}
}
