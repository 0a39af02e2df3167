/*
 * Abstract, member-less base for the X.509 certificate methods.
 */
namespace Security.Methods
{
    public abstract class X509CertificateMethod : CertificateMethod
    {
    }
}
