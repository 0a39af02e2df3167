namespace Security.Interfaces
{
    /// <summary>
    /// Handed to the delegation callback to decide the original identity behind a delegated login.
    /// </summary>
    public class DelegationValidationParameters
    {
        /// <summary>
        /// Gets the delegated interactor.
        /// </summary>
        public ISecurityPrincipal Interactor;

        /// <summary>
        /// Gets the original credential.
        /// </summary>
        public byte[] OriginalCredential;

        /// <summary>
        /// Gets name used in authentication delegation (this needed to be provided by CA / CL).
        /// </summary>
        /// <value>The name requested.</value>
        public string NameRequested;

        /// <summary>
        /// The authentication context asking for validation.
        /// </summary>
        public object Context;
    }
}
