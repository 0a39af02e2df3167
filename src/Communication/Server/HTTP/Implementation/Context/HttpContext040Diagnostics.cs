/*
 * Adds per-request diagnostics to the context: optional header tracing, a performance event
 * spanning each request, and filtering of errors. It also exposes the client endpoint, the ID and
 * the current state's type through IServerSessionObject.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Common;
using Common.Statistics;
using Communication.Exceptions;
using Communication.Interfaces;
using Communication.Server.HTTP.Abstract;
using static Communication.Server.HTTP.Implementation.Context.HttpContext000Abstract;

namespace Communication.Server.HTTP.Implementation.Context;

public abstract class HttpContext040Diagnostics : HttpContext030Errors, IServerSessionObject
{
	private PerformanceEvent _reqperfe;

	EndPoint IServerSessionObject.ClientEndPoint => Client?.Client?.RemoteEndPoint;

	string IServerSessionObject.ID => $"{ID}";

	object IServerSessionObject.State => State.GetType();

	protected void TraceReadHeaders()
	{
		// Tracing runs only when header or IO display is on and tracing is not disabled; the
		// header text is attached only with ShowHeaders and a reader.
		if (!ShowHeaders && !ShowIO) {
            return;
        }
        if (DisableTrace) {
            return;
        }

        var logMessageTemplate = Common.Log.CreateDebug().WithHeader("M4645-10: [{0,5}] {1} {2}", ID, Request.HttpMethod, Request.RawUrl);
        if (ShowHeaders && Reader != null) {
            logMessageTemplate.AddData(Reader.HeaderText);
        }

        logMessageTemplate.Submit();
    }

	protected void ReportResponseStatus(int status)
	{
		PerformanceEventAddKey(_reqperfe, "Response." + status);
	}

	protected override void OnStateChanged(IoState sold, IoState snew)
	{
		base.OnStateChanged(sold, snew);
		// The performance event is created when a request enters ReadHeader and cleared at
		// Completed, so status keys added by ReportResponseStatus belong to a single request.
		if (snew is ReadHeader)
		{
			_reqperfe = CreatePerformanceEvent("Request");
		}
		else if (snew is Completed)
		{
			_reqperfe = ClearPerformanceEvent(_reqperfe);
		}
	}

	protected override bool OnTranslateError(ref Exception ex)
	{
		// IO failures, thread aborts and terminated contexts skip the warning; other errors go to
		// Warning with ShowWarnings as its flag. Both paths return false.
		if (ex is IOException || ex is ThreadAbortException || ex is HttpContextTerminatedException)
		{
			return false;
		}
		Warning(ShowWarnings, "W2075-11: HTTP error [" + ex.GetType().Name + "] in state [" + State?.ToString() + "]", ex);
		return false;
	}
}
