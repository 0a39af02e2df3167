/*
 * Abstract, member-less base of the certificate method types.
 */
namespace Security.Methods
{
    public abstract class CertificateMethod : SecurityMethod
    {
    }
}
