/*
 * Keeps the mapping from path prefixes to handler objects and resolves a request URI to a wrapped
 * handler. Mappings are added and listed through waitable events handled in the state machine.
 * Lookups from request contexts lock the list directly. Paths are normalized to start with "/",
 * and the list is kept longest prefix first.
 */
using Common;
using Communication.Exceptions;
using Communication.Interfaces;
using Communication.Interfaces.HTTP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Communication.Server.HTTP.Implementation.Server
{
    /// <summary>
    /// Implements handler mapping and routing.
    /// </summary>
    public abstract class HttpServer05Routing : HttpServer04Logging
    {
        #region Object.
        private List<RoutingEntry> _routing = new List<RoutingEntry>();

        public HttpServer05Routing()
        {
            AddHandler<AddHandlerMappingEvent>(ProcessAddHandlerMapping);
            AddHandler<GetHandlerMappingsEvent>(ProcessGetHandlerMappings);

            return;
        }

        /// <summary>
        /// Normalizes the path: null or blank becomes "/", and "api" becomes "/api". Trailing
        /// slashes are not removed, so "/api/" and "/api" are separate prefixes.
        /// </summary>
        protected void ProcessAddHandlerMapping(AddHandlerMappingEvent e)
        {
            Exception error = null;
            object handler = e.Handler;
            var path = e.Path;

            try
            {
                path = path?.Trim();
                if (string.IsNullOrEmpty(path))
                {
                    path = "/";
                }
                else if (!path.StartsWith("/"))
                {
                    path = "/" + path;
                }

                lock (_routing)
                {
                    // store the longer path into top of the list.
                    RoutingEntry entry;
                    // Inserts before the first entry with a shorter prefix. For example,
                    // ["/api/v1", "/"] plus "/api" stops at index 1, giving ["/api/v1", "/api",
                    // "/"]; a prefix of equal length goes after the existing ones. Duplicates are
                    // not rejected.
                    int x = 0;
                    for (; x < _routing.Count; x++)
                    {
                        if (_routing[x].Prefix.Length < path.Length)
                        {
                            break;
                        }
                    }
                    entry = new RoutingEntry(path, handler);
                    _routing.Insert(x, entry);
                }

                Trace("mapping: " + path.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " => [" + handler + "].");
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // Completes the waiter with the caught exception, or with null on success.
            e.Complete(error);

            return;
        }

        private void ProcessGetHandlerMappings(GetHandlerMappingsEvent e)
        {
            lock (_routing)
            {
                // Exposes only the handler's type, not the handler object, for each prefix.
                e.Results = _routing.Select(r => new HttpHandlerMapping()
                {
                    Path = r.Prefix,
                    HandlerType = r.RouteHandler.GetType(),
                }).ToArray();
            }

            e.Complete(null);

            return;
        }
        #endregion

        #region Utilities.

        protected IEnumerable<RoutingEntry> GetRoutingEntries()
        {
            lock (_routing)
            {
                return _routing.ToList();
            }
        }

        internal IHttpHandlerWrapper GetHandler(HttpContextBase context, string uri)
        {
            RoutingEntry entry;

            lock (_routing)
            {
                // Picks the longest prefix the URI starts with. For example, "/api/v1/items"
                // matches "/api/v1", "/api" and "/", and "/api/v1" wins. The match is a plain
                // string prefix test, so "/api" also matches "/apix".
                entry = _routing.Where(r => uri.StartsWith(r.Prefix)).OrderByDescending(r => r.Prefix.Length).FirstOrDefault();
            }

            IHttpHandlerWrapper h;
            if (entry != null)
            {
                h = WrapperFactory.Create(entry.RouteHandler, context);
            }
            else
            {
                // With no matching prefix the lookup throws; registering "/" makes every URI that
                // starts with a slash match.
                throw new UriNotMappedException(uri);
            }

            return h;
        }
        #endregion
    }
}
