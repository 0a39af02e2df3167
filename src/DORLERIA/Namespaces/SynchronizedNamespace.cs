/*
 * A namespace whose IsPreferredRepository returns false for every repository, so it never marks
 * any repository as preferred.
 */
using DORLERIA.Changes;
using DORLERIA.Repositories;
using Security.Context;
using System;
using DORLERIA.Namespaces.Implementation;
using System.Security;
using DORLERIA.Interfaces;
using DORLERIA.Security.Data;

namespace DORLERIA.Namespaces
{
    public class SynchronizedNamespace : Namespace1Z
    {
        public IInterchangeContext IC { get; private set; }

        protected override bool IsPreferredRepository(object repository)
        {
            return false;
        }
    }
}
