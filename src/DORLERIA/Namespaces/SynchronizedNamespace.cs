using DORLERIA.Changes;
using DORLERIA.Repositories;
using Security.Context;
using Security.Data;
using System;
using UC = Security.Credentials.UserCredential;
using GC = Security.Credentials.GroupCredential;
using DORLERIA.Namespaces.Implementation;
using System.Security;
using DORLERIA.Interfaces;
using DORLERIA.Security.Data;

namespace DORLERIA.Namespaces
{
    public class SynchronizedNamespace : Namespace1Z
    {
        /// <summary>
        /// Set only from within this class.
        /// </summary>
        public IInterchangeContext IC { get; private set; }

        protected override bool IsPreferredRepository(object repository)
        {
            // This namespace never prefers any repository.
            return false;
        }
    }
}
