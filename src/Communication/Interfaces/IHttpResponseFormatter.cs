/*
 * Collects a page title, scripts, links and meta entries, and writes a status and result object to
 * a stream through ResultToHttpResponse.
 */
using System;
using System.IO;

namespace Communication.Interfaces
{
    [Common.ObjectFactoryAttribute]
    public interface IHttpResponseFormatter
    {
        String Title { get; set; }
        /// <summary>
        /// Settable switch named for suppressing default links.
        /// </summary>
        Boolean NoDefaultLinks { get; set; }

        void AddScript(String uri);
        void AddLink(String rel, String uri);
        void AddMeta(String name, String content);
        void ResultToHttpResponse(Stream s, String status, Object result);
    }
}
