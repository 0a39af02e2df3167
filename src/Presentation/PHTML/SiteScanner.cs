/*
 * Turns a URL into a converted page stream. Scan queues a ScanEvent on the stateful object and
 * blocks until the event completes. ProcessScan starts Download and completes the event with the
 * task's exception, which is null on success. Download fetches the HTML response and runs
 * PhtmlConverter.Convert into a MemoryStream kept on the event, which Convert leaves rewound to
 * its start.
 */
using System;
using System.Net;
using System.Threading.Tasks;

using Common;
using Common.Stateful;

namespace Presentation.PHTML
{
    public class SiteScanner : StatefulObject
    {
        private class ScanEvent : WaitableEventBase
        {
            public Uri URI { get; }
            public System.IO.Stream Content { get; set; }
            public ScanEvent(Uri uri)
            {
                URI = uri;
            }
        }

        public SiteScanner()
        {
            AddHandler(new Action<ScanEvent>(ProcessScan));
        }
        private void                                            ProcessScan(ScanEvent e)
        {
            Download(e).ContinueWith((t) =>
            {
                // t.Exception is null when the download succeeded.
                e.Complete(t.Exception);
            });
        }
        private async Task                                      Download(ScanEvent e)
        {
            HttpWebResponse? wr = null;
            try
            {
                HttpWebRequest wq = WebRequest.CreateHttp(e.URI);
                wq.CookieContainer = new CookieContainer();
                wq.UserAgent = "MediaSummary/1.0";
                wq.Accept = "text/html";
                wr = (HttpWebResponse)await wq.GetResponseAsync();
                // Content is assigned before conversion, so it is already set even if Convert
                // throws.
                System.IO.Stream output = e.Content = new System.IO.MemoryStream();
                using (System.IO.Stream content = wr.GetResponseStream())
                {
                    PhtmlConverter converter = new PhtmlConverter()
                    {
                        BaseURI = e.URI
                    };
                    // The converter's BaseURI makes the page host appear as the domain row in the
                    // RESULT table.
                    converter.Convert(content, 0, output);
                }
            }
            finally
            {
                wr?.Dispose();
            }
        }
        public System.IO.Stream                                 Scan(Uri uri)
        {
            ScanEvent e = new ScanEvent(uri);
            // Blocks the calling thread until ProcessScan completes the event.
            e = QueueEvent(e).WaitAndValidate();
            return e.Content;
        }
    }
}
