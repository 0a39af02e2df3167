/*
 * Plain settings for a namespace write; every property defaults to false or null. The local
 * file-system namespace reads only TransferContext, and uses it only when it is an
 * ITransferContext.
 */
using System;

using DORLERIA.Content;

namespace DORLERIA.Interfaces
{
    public class WriteOptions
    {
        public bool IgnoreIneffectiveDeletes { get; set; }
        public bool ForceChangeSetChangeTime { get; set; }
        public bool NoTransfer { get; set; }

        public object TransferContext { get; set; }
        public bool AsyncTransfer { get; set; }

        public Action OnElementsAdded { get; set; }
        public Action OnTransferCompleted { get; set; }

        public object Origin { get; set; }

        public WriteOptions() { }
    }
}
