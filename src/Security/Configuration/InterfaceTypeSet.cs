/*
 * Lazily yields a fixed sequence of three authentication interface types, in the order listed, to
 * callers of ITypeSet.
 */
using Common;
using Security.Interfaces.Authentication;
using System;
using System.Collections.Generic;

namespace Security.Configuration
{
    public class InterfaceTypeSet : ITypeSet
    {
        public IEnumerable<Type> GetTypes()
        {
            yield return typeof(ISecurityPrincipal);
            yield return typeof(IAuthenticationContext);
            yield return typeof(IAuthenticationContext2);
        }
    }
}
