/*
 * Holds a description of a user: names, key identifier, private-key and default flags, repository
 * URIs, and a security context.
 */
using System.Collections.Generic;

namespace DORLERIA.Shell.Data
{
    using global::Security.Context;

    public class UserStatus
    {
        public string?               UserName;
        public string?               KeyIdentifier;
        public string?               DisplayName;
        public bool                  HasPrivateKey;
        public bool                  IsDefault;
        public List<string>?         RepositoryURIs;
        public ISecurityContext? Credential;
    }
}
