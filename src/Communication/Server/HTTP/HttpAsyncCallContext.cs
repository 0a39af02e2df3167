/*
 * Carries one asynchronous HTTP call: the request context, the completion callback and its state,
 * plus the session and handler wrapper bound to the call while it is processed. Each instance
 * takes the next value of a process-wide sequence as its ID. SetCompleted invokes the callback
 * only on its first call.
 */
using System;
using System.Threading;
using System.Web;
using Common;
using Communication.Interfaces;
using Communication.Interfaces.HTTP;
using Communication.Server.HTTP.Abstract;

namespace Communication.Server.HTTP
{	// IHttpCallContext,IAsyncResult
	internal class HttpAsyncCallContext : IAsyncResult, IHttpCallContext
	{
		public HttpContextBase Context { get; }
		public AsyncCallback Callback { get; }
		public int ID { get; }
		public bool IsCompleted { get; private set; }
		/// <summary>
		/// Waiting through a handle and querying synchronous completion are not supported; both
		/// properties throw.
		/// </summary>
		public WaitHandle AsyncWaitHandle { get { throw new NotSupportedException(); } }
		public object AsyncState { get; }
		public bool CompletedSynchronously { get { throw new NotSupportedException(); } }
		public IWebBrowserSession Session { get; private set; }
		public HttpVirtualPath LogicalPath { get; private set; }
		public IHttpHandlerWrapper Wrapper { get; private set; }
		private int _completed;
		private static int _sequence;
		public HttpAsyncCallContext(HttpContextBase context,
			AsyncCallback cb,object extraData)
		{
			ID = Interlocked.Increment(ref _sequence);
			Context = context ?? throw new ArgumentNullException();
			Callback = cb ?? throw new ArgumentNullException();
			AsyncState = extraData;
		}
		public override string ToString()
		{
			return "HTTPCC("+ Context?.ToString()+", "+ID + ")";
		}
		public void SetCompleted()
		{
			// The interlocked increment lets exactly one caller, even across threads, see 1 and
			// run the callback; later calls do nothing.
			if(1 == Interlocked.Increment(ref _completed))
			{
				IsCompleted = true;
				Callback.Invoke(this);
			}
		}
		/// <summary>Binds all requests to a session.</summary>
		/// <exception cref="InvalidOperationException">Thrown if rebind attempt occurs.</exception>
		public void BindToSession(IWebBrowserSession session)
		{   
			// Binds the session only if none is set. Binding the same session again succeeds, but
			// a different one throws and leaves the first binding in place.
			var pending = session;
			var method = Session ?? session;
			var result = Session = method;
			if(!ReferenceEquals(pending,result))
			{
				throw new InvalidOperationException("E2943-10: HTTP call context session already bound.");
			}
		}
		/// <summary>
		/// Optionally sets handler wrapper.
		/// </summary>
		public void SetWrapper(IHttpHandlerWrapper wrapper,HttpVirtualPath path)
		{
			Wrapper = wrapper;
			LogicalPath = path;
		}
	}
}
