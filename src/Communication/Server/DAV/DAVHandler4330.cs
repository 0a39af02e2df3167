using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Common;
using Communication.Diagnostics;
using Communication.Interfaces;
using Communication.Server.DAV.Abstract;
using Communication.Server.DAV.Factory;

namespace Communication.Server.DAV
{
    /// <summary>
    /// The WebDAV HTTP handler: builds the DAV context of each request over the binding, runs the
    /// action selected for its method off the server's event thread, and leaves a DAVException to
    /// the server, which answers it with its status. Mapped under Prefix, request paths are taken relative to it.
    /// </summary>
    public class DAVHandler4330 : DAVObjectBase, IHttpAsyncHandler, IWebHandler, IWebDAVHttpHandlerV2
    {
        /// <summary>
        /// The file-system binding (IDAVFileSystemBinding or a factory of one).
        /// </summary>
        public IServiceProvider Binding { get; set; }

        public Func<object> ApplicationSource { get; set; }

        public string PresentationStyleKey { get; set; }

        public string Prefix { get; set; }

        public bool IsReusable => true;

        protected bool ShowWarnings => ClassTrace.IsTraceEnabled(typeof(DAVHandlerTraceFlag));

        public IAsyncResult BeginProcessRequest(HttpContextBase context, AsyncCallback cb, object extraData)
        {
            var completion = new TaskCompletionSource<int>(extraData);
            Task.Run(() => ProcessRequest(context)).ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    completion.SetException(t.Exception.InnerExceptions);
                }
                else
                {
                    completion.SetResult(0);
                }
                cb?.Invoke(completion.Task);
            });
            return completion.Task;
        }

        public void EndProcessRequest(IAsyncResult result) => ((Task)result).GetAwaiter().GetResult();

        protected virtual DAVContextFactory CreateContextFactory(HttpContextBase context)
        {
            var prefix = PathBuilder.Parse(Prefix ?? string.Empty).ToArray();
            var path = PathBuilder.Parse(context.Request.Path).ToArray();
            if (path.Take(prefix.Length).SequenceEqual(prefix))
            {
                path = path.Skip(prefix.Length).ToArray();
            }
            return new DAVContextFactory(context)
                .WithBinding(Binding)
                .WithPath(path.ToRootedPath())
                .WithBaseURI(UriConverter.ConstructHostUri(context.Request.Url, prefix));
        }

        private async Task ProcessRequest(HttpContextBase context)
        {
            try
            {
                var davc = CreateContextFactory(context).CreateContext();
                if (davc.Action is IActionAsync action)
                {
                    await action.BeginExecute();
                }
                else
                {
                    davc.Action.Execute();
                }
            }
            catch (DAVException e)
            {
                // The server answers the exception with its status and the response formatter's
                // error page.
                Warning(ShowWarnings, "W4330-23: DAV " + context.Request.HttpMethod + " " + context.Request.Path.Quote() + " answered " + e.Status + ": " + e.Message);
                throw;
            }
        }
    }
}
