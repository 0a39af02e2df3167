/*
 * Protection service that ProtectionManager registers under the "password" method name by default.
 */
using Common;
using Security.P4363.Abstract;

namespace Security.P4363
{
    [IncludeType(typeof(PasswordCredential))]
    public class PasswordProtectionService
        : ProtectionService
    {
        // CONSTRUCTORS

        public PasswordProtectionService() { }
    }
}
