/*
 * Mutable progress record handed to a transfer context, tying a status and byte counts to the
 * content in Context. Accumulate starts true unless a caller clears it.
 */
using DORLERIA.Interfaces;

namespace DORLERIA.Interfaces
{
    public class TransferWork
    {
        public object Context;
        public long TotalBytes;
        public long CompleteBytes;
        public TransferStatus Status;
        public bool Accumulate;

        public TransferWork()
        {
            Accumulate = true;
        }

        public override string ToString()
        {
            return GetType().Name + "(" + Status.ToString() + ", " + TotalBytes + ")";
        }
    }
}
