using System.Security;
using Security;
using Security.Interfaces.Certificates;
using Security.Interfaces.KeyStores;
using Security.Interfaces.Principals;
using Serialization.BER;

namespace Security.Interfaces {
    /// <summary>
    /// Provides the public interface to represent a PrincipalOne object. A PrincipalOne object supports
    /// key stores.
    /// </summary>
    public interface IPrincipalOne:
        IPrincipalKeyLoad,
        IPrincipalCertificates {
        /// <summary>
        /// Name of the principal without qualification.
        /// </summary>
        string PrimaryName { get; }

        /// <summary>
        /// Name of the principal in its qualified form.
        /// </summary>
        string QualifiedName { get; }
    }
}
