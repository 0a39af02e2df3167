/*
 * Turns a failure into an HTTP error reply on the current context. The exception is first mapped
 * to a status code. The response is then started and marked to close the connection, and an HTML
 * body is written by a response formatter. If that fails, a plain-text body holding only the
 * status line is written instead. Either way an ExecuteContinueEvent is queued so the context
 * moves on, and a warning with context details is logged last.
 */
using System;
using System.IO;
using Communication.Exceptions;
using Communication.Interfaces;
using static Communication.Server.HTTP.Implementation.Context.HttpContext000Abstract;

namespace Communication.Server.HTTP.Implementation.Context;

public abstract class HttpContext030Errors : HttpContext020Timeouts
{
	private void GenerateErrorResponse(int status, Exception error)
	{
		// A null error is replaced, so the formatter and the final warning always have an
		// exception to describe.
		error = error ?? new HttpServerErrorException("E2075-04: HTTP unspecified server error.");
		try
		{
			Response.ContentType = "text/html";
			Response.StatusCode = status;
			Response.Headers.Add("Connection", "close");
			Stream outputStream = Response.OutputStream;
			if (outputStream == null) {
                throw new InvalidOperationException("E2331-02: HTTP context [" + ID + "] response stream is no longer available.");
            }
            (S.ResponseFormatter ?? Common.ObjectFactory.GetService<IHttpResponseFormatter>()).ResultToHttpResponse(outputStream, Response.Status, error);
            QueueEvent(new ExecuteContinueEvent());
		}
		catch (Exception ex)
		{
			// Also reached when the output stream is gone; the fallback still sets the status and
			// writes it as text.
			Warning(true, "W2075-05: HTTP in state [" + State?.ToString() + "] error [" + ex.GetType().Name + "], generating default response:", ex);
			Response.ContentType = "text/plain";
			Response.StatusCode = status;
			Response.Write(Response.Status);
			QueueEvent(new ExecuteContinueEvent());
		}
		Warning("W2632-03: HTTP status " + status + " error [" + error.GetType().Name + "] response generated:", Common.ObjectDebugFormatter.ToDebugString(GetContextInformation()), error);
	}

	private void EmitErrorResponse(int status, Exception error = null)
	{
		StartResponse();
		// Queued before the body is generated, so the connection closes after this reply, in line
		// with the Connection: close header.
		QueueEvent(new SetCloseAfterEvent());
		GenerateErrorResponse(status, error);
	}

	protected void EmitErrorResponse(Exception error)
	{
		int exceptionHttpStatus = HttpStatusConverter.GetExceptionHttpStatus(error);
		EmitErrorResponse(exceptionHttpStatus, error);
	}
}
