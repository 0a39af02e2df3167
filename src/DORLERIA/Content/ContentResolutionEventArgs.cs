/*
 * Holds the stream content being resolved: Source is fixed at construction, while the other
 * properties stay settable after it.
 */
using System;
using System.IO;

namespace DORLERIA.Content
{
    public class ContentResolutionEventArgs
    {
        public IStreamContent Source { get; private set; }
        public Stream S { get; set; }
        public Object Repository { get; set; }
        
        public ContentResolutionEventArgs(IStreamContent content)
        {
            Source = content;
        }
    }
}
