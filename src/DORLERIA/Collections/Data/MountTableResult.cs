/*
 * Pairs a collection URI and mount path with the exception, if any, for one operation.
 */
using System;

namespace DORLERIA.Collections.Data
{
    public class MountTableResult
    {
        public string CollectionURI;
        public string MountPath;
        public Exception Error;
        public MountTableResult()
        { 
        }
    }
}
