/*
 * Options for one lock request: Timeout is nullable, and Clone makes a shallow copy visible only
 * inside the assembly.
 */
using System;

namespace DORLERIA.Collections.Data
{
    public class LockParameters
    {
        public bool Exclusive;
        public string Owner;
        public TimeSpan? Timeout;
        public LockDomain Domain;
        public string Scope;

        public LockParameters()
        {
        }

        internal LockParameters Clone()
        {
            return (LockParameters)this.MemberwiseClone();
        }
    }
}
