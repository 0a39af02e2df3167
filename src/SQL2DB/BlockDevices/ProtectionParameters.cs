using Security.P4363;

namespace SQL2DB.BlockDevices
{
    /// <summary>
    /// Protection to apply to a container: the method of the protection service ("password"),
    /// the key identifier and the credential that unlocks the key. Action "add" (or null) adds the
    /// credential.
    /// </summary>
    public class ProtectionParameters
    {
        public string Method;
        public string KeyIdentifier;
        public ICredential Credential;
        public string Action;
    }
}
