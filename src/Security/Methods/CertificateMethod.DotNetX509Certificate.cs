/*
 * Concrete, member-less X.509 certificate method type.
 */
namespace Security.Methods
{
    public class DotNetX509CertificateMethod : X509CertificateMethod { }
}
