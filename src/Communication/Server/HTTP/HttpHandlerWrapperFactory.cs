/*
 * Turns an arbitrary handler object into an IHttpHandlerWrapper for one request. A route handler
 * is first resolved to its HTTP handler. The result is then matched against the web handler
 * interfaces, and failing those against the plain HTTP handler interfaces. The first wrapper type
 * that fits is chosen, and an ArgumentException is thrown when none does.
 */
using System;

using Communication.Interfaces;
using Communication.Interfaces.HTTP;

namespace Communication.Server.HTTP
{
    public class HttpHandlerWrapperFactory : IHttpHandlerWrapperFactory
    {
        public IHttpHandlerWrapper Create(object handler, object argument)
        {
            IHttpHandlerWrapper wrapper = null;
            // The argument is cast directly, so a non-null argument of another type throws
            // InvalidCastException.
            var hcontext = (System.Web.HttpContextBase) argument;

            if(handler == null)
                throw new ArgumentException("E2692-02: HTTP wrapper requires handler argument.");

            // A route handler is swapped for the handler it produces for this request context. If
            // that handler is null, no wrapper is built and the error below is thrown.
            if(handler is IRouteHandler routehandler)
                handler = routehandler.GetHttpHandler(new RequestContext() { HttpContext = hcontext });

            if(handler is IWebHandler)
            {
                // A clonable handler is copied before wrapping, so this wrapper works on its own
                // instance.
                if(handler is IWebHandlerClone chandler)
                    handler = chandler.Clone();

                // The order matters for handlers that implement several interfaces: the call form
                // wins over the session process form, which wins over the plain process form.
                if(handler is IWebHandlerCall callhandler)
                    wrapper = new Wrappers.CallHandlerWrapper(callhandler);
                else if(handler is IWebHandlerProcessSession procsessionhandler)
                    wrapper = new Wrappers.ProcessSessionHandlerWrapper(procsessionhandler);
                else if(handler is IWebHandlerProcess prochandler)
                    wrapper = new Wrappers.ProcessHandlerWrapper(prochandler);
                else
                    wrapper = null;
            }

            // This fallback also covers an IWebHandler that matched none of the three forms above.
            if(wrapper == null)
            {
                if(handler is IHttpAsyncHandler ahandler)
                    wrapper = new Wrappers.ProcessAsyncHandlerWrapper(ahandler);
                else if(handler is IHttpHandler wphandler)
                    wrapper = new Wrappers.DefaultHandlerWrapper(wphandler);
            }

            if(wrapper == null)
                throw new ArgumentException("E2623-02: HTTP failed to create a wrapper for handler ["+ handler +"].");

            // Records the type of the resolved handler, which may be a clone or the result of a
            // route handler, not the object that was passed in.
            wrapper.HandlerType = handler.GetType();

            return wrapper;
        }
    }
}
