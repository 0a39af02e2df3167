/*
 * Abstract binary element from which the signature element types derive.
 */
namespace Security.ECAP.Elements
{
    public abstract class SignatureElement : BinaryElement
    {
    }
}
