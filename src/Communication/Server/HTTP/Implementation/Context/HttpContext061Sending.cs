/*
 * Streams the encoded response from R to the connection, using a small state machine kept in
 * Sending. A SendStartEvent in a state that can send first reads the header into an 8 KB buffer.
 * Each finished read becomes a WriteResponse over that same buffer. Each finished write then
 * either reads the next 32 KB content chunk, after moving to WriteContent, or ends with a
 * TransactionCompletedEvent when no content is pending. Reads, writes and failures all return as
 * queued events, so the IO callbacks change no state themselves. Bytes written are counted per
 * request and added to a running total at Completed.
 */
using System;
using System.Threading;
using Common;
using Communication.Server.HTTP.Abstract;
using Scheduling;
using static Communication.Server.HTTP.Implementation.Context.HttpContext000Abstract;

namespace Communication.Server.HTTP.Implementation.Context;

public abstract class HttpContext061Sending : HttpContext050Execution
{
	protected abstract class SendingState
	{
		public override string ToString()
		{
			return GetType().Name;
		}
	}

	protected abstract class ReadResponseState : SendingState
	{
		/// <summary>
		/// The following WriteResponse sends from this same array, so a new read state, with its
		/// own buffer, is created for each chunk.
		/// </summary>
		public readonly byte[] Buffer;

		public ReadResponseState(int buffersize)
		{
			Buffer = new byte[buffersize];
		}
	}

	protected class NotSending : SendingState
	{
	}

	protected class ReadResponseHeader : ReadResponseState
	{
		public ReadResponseHeader()
			: base(8192)
		{
		}
	}

	protected class ReadResponseContent : ReadResponseState
	{
		public ReadResponseContent()
			: base(32768)
		{
		}
	}

	protected class WriteResponse : SendingState, IWritingState
	{
		public IAsyncResult AR { get; set; }

		/// <summary>
		/// Shares the source read state's buffer instead of copying the bytes.
		/// </summary>
		public byte[] Buffer => Source.Buffer;

		/// <summary>
		/// The number of bytes the read placed at the start of Buffer; only that many are written.
		/// </summary>
		public int BytesToSend { get; }

		protected ReadResponseState Source { get; }

		public WriteResponse(ReadResponseState source, int bytesreceived)
		{
			Source = source;
			BytesToSend = bytesreceived;
		}
	}

	private class ResponseHeaderReceivedEvent : HttpContextEventBase
	{
		public int BytesReceived;

		public ResponseHeaderReceivedEvent(int bytes)
		{
			BytesReceived = bytes;
		}
	}

	private class ResponseContentReceivedEvent : HttpContextEventBase
	{
		public readonly int BytesReceived;

		public ResponseContentReceivedEvent(int bytes)
		{
			BytesReceived = bytes;
		}
	}

	private class WriteCompleteEvent : HttpContextEventBase
	{
		public readonly IAsyncResult AR;

		public readonly int BytesToSend;

		public WriteCompleteEvent(IAsyncResult ar, int bytes)
		{
			AR = ar;
			BytesToSend = bytes;
		}
	}

	protected interface IWritingState
	{
		IAsyncResult AR { get; set; }

		byte[] Buffer { get; }

		int BytesToSend { get; }
	}

	/// <summary>
	/// Bytes written in the current request, added with Interlocked.Add in WriteEnd and moved into
	/// _bytessent at Completed.
	/// </summary>
	private long _outputbytes;

	private long _bytessent;

	public override long BytesSent => _bytessent;

	protected SendingState Sending { get; private set; }

	public sealed override long OutputBytes => _outputbytes;

	public HttpContext061Sending()
	{
		AddHandler<SendStartEvent>(ProcessSendStart);
		AddHandler<ResponseHeaderReceivedEvent>(ProcessResponseHeaderReceived);
		AddHandler<ResponseContentReceivedEvent>(ProcessResponseContentReceived);
		AddHandler<WriteCompleteEvent>(ProcessWriteComplete);
	}

	protected void SetSending(SendingState snew)
	{
		// The old state is captured first, so the change hook sees both states; that hook starts
		// the IO for the new state.
		SendingState sendingState = Sending;
		Sending = snew;
		OnSendingStateChanged(sendingState, snew);
	}

	private void OnSendingStateChanged(SendingState sold, SendingState snew)
	{
		// Entering a read state starts an asynchronous read into its buffer; the callback only
		// queues a received event with the length, or an error event.
		if (snew is ReadResponseHeader rrh)
		{
			((IHttpResponseToContext)R).ReadEncodedHeader(rrh.Buffer, delegate(int length, Exception ex)
			{
				if (ex == null)
				{
					QueueEvent(new ResponseHeaderReceivedEvent(length));
				}
				else
				{
					QueueEvent(new ErrorEvent(ex));
				}
			});
			return;
		}
		if (snew is ReadResponseContent rrc)
		{
			((IHttpResponseToContext)R).ReadContent(rrc.Buffer, delegate(int length, Exception ex)
			{
				if (ex == null)
				{
					QueueEvent(new ResponseContentReceivedEvent(length));
				}
				else
				{
					QueueEvent(new ErrorEvent(ex));
				}
			});
			return;
		}
		// Entering a writing state starts the write; NotSending or null starts nothing.
		if (snew is IWritingState writing)
		{
			WriteBegin(writing);
		}
	}

	private void ProcessSendStart(SendStartEvent e)
	{
		if (State is ICanSend)
		{
			// A SendStartEvent that arrives while a send is already running is ignored.
			if (Sending == null)
			{
				SetSending(new ReadResponseHeader());
			}
		}
		else
		{
			ReportUnhandledEvent(e);
		}
    }

    private void ProcessResponseHeaderReceived(ResponseHeaderReceivedEvent e)
	{
		if (Sending is ReadResponseHeader source)
		{
			// For example, a 512-byte header read becomes a WriteResponse that sends bytes 0 to
			// 511 of the 8192-byte buffer.
			SetSending(new WriteResponse(source, e.BytesReceived));
		}
		else
		{
			ReportUnhandledEvent(e);
		}
    }

    private void ProcessResponseContentReceived(ResponseContentReceivedEvent e)
	{
		try
		{
			if (Sending is ReadResponseContent source)
            {
                SetSending(new WriteResponse(source, e.BytesReceived));
            } else
            {
                ReportUnhandledEvent(e);
            }
        }
		catch (Exception err)
		{
			QueueEvent(new TerminalErrorEvent(err));
        }
    }

    private void ProcessWriteComplete(WriteCompleteEvent e)
	{
		if (State is ICanSend && Sending is IWritingState writing)
		{
			// A failed EndWrite has already queued a terminal error, so the send stops here.
			if (!WriteEnd(writing))
			{
                return;
            }

            if (R.HasPendingContent())
            {
                SetState(new WriteContent());
                SetSending(new ReadResponseContent());
            } else
            {
                SetSending(null);
                QueueEvent(new TransactionCompletedEvent());
            }
		}
		else if (State is not Closing)
		{
			ReportUnhandledEvent(e);
        }
    }

    private void WriteBegin(IWritingState writing)
	{
		byte[] buffer = writing.Buffer;
		int bytestosend = writing.BytesToSend;
		// At most the first 1024 bytes are hex-dumped, 16 per line.
		if (ShowData) {
            Common.Log.CreateDebug().WithHeader("[{0,-30}] <---- {1} bytes", this, bytestosend).WithData(HexDump.Convert(buffer, 0, Math.Min(bytestosend, 1024), 16)).Submit();
        }

        try
		{
			if (S.EnableSendTimeout)
			{
				SetContextTimer(HttpContextLocal.ResponseSendTimeout);
			}
            // The byte count is captured for the callback, so the completion event carries it
            // along with the IAsyncResult.
            writing.AR = IO.BeginWrite(buffer, 0, bytestosend, (IAsyncResult ar) => QueueEvent(new WriteCompleteEvent(ar, bytestosend)), bytestosend);
        }
		catch (Exception err)
		{
			QueueEvent(new TerminalErrorEvent(err));
		}
	}

	private bool WriteEnd(IWritingState writing)
	{
		bool result = true;
		try
		{
			// The send timer is cleared before EndWrite, and output is counted only if EndWrite
			// succeeds.
			ClearContextTimer();
			IO.EndWrite(writing.AR);
			Interlocked.Add(ref _outputbytes, writing.BytesToSend);
		}
		catch (Exception ex)
		{
			Warning("W2496-07: HTTP write error [" + ex.GetType().Name + "] in state [" + State?.ToString() + "]:", ex);
			QueueEvent(new TerminalErrorEvent(ex));
			result = false;
		}
		return result;
	}

	protected override void OnEnterCompleted()
	{
		base.OnEnterCompleted();
		// Adds this request's output count to the lifetime total and clears it for the next
		// request.
		_bytessent += _outputbytes;
		_outputbytes = 0L;
	}

	protected sealed override void OnSendComplete()
	{
		// When content remains, the state becomes WriteContent and a new SendStartEvent is queued,
		// which ProcessSendStart acts on only while Sending is null.
		if (R.HasPendingContent())
		{
			SetState(new WriteContent());
			QueueEvent(new SendStartEvent());
		}
		else
		{
			QueueEvent(new TransactionCompletedEvent());
		}
	}
}
