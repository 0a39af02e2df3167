/*
 * Abstract binary element for public keys, whose RawData is read by LoadKey.
 */
namespace Security.ECAP.Elements
{
    public abstract class PublicKeyElement : BinaryElement
    {
    }
}
