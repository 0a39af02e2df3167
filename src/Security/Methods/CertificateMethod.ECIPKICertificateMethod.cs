/*
 * Abstract, member-less certificate method base for the ECIC types.
 */
namespace Security.Methods
{
    public abstract class ECICertificateMethod : CertificateMethod
    {
    }
}
