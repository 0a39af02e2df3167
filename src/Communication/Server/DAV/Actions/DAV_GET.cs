/*
 * Serves GET: a missing target gives 404, and a collection gets a directory listing. A file is
 * streamed with its content type, unless one of the If-None-Match values equals its ETag; then
 * only status 304 is set. Any other kind gives 403. An error is recorded for the trace summary and
 * then rethrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Common;

using Communication;
using Communication.Interfaces;
using Communication.Server.DAV.Abstract;

namespace Communication.Server.DAV.Actions
{
	public class DAV_GET : DAVActionAsync, IActionAsync
	{
		protected override bool EnablePathTranslation => true;

		public DAV_GET(DAVContext davc) : base(davc) { }

		public override async Task<int> BeginExecute()
		{
			Exception error = null;
			try
			{
				if (!Info.IsExisting)
				{
					throw new DAVException(404, "E4330-02: file or collection not found (" + Info.Path.ToRootedPath() + ").");
				}
				if (Info.IsFile)
				{
					if (Parameters.IfNoneMatch.Contains(Info.ETag))
					{
						Response.StatusCode = 304;
					}
					else
					{
						Response.ContentType = Info.ContentType;
						await FS2.ReadContent(Info, Response.OutputStream);
					}
				}
				else if (Info.IsCollection)
				{
					GetContent(Info, new DAVDirectoryListingFormat());
				}
				else
				{
					throw new DAVException(403, "E4330-03: object kind was not supported.");
				}
			}
			catch (Exception ex) { error = ex; throw ex.PreserveStackTrace(); }
			finally { TraceSummary("GET", error); }
			return 0;
		}
	}
}
