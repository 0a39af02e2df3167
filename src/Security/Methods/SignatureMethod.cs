/*
 * Abstract, member-less base for the signature method types.
 */
namespace Security.Methods
{
    public abstract class SignatureMethod : SecurityMethod
    {
    }
}
