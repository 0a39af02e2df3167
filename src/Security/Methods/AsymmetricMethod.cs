/*
 * Abstract, member-less base for asymmetric methods, derived from SecurityMethod.
 */
namespace Security.Methods
{
    public abstract class AsymmetricMethod : SecurityMethod { }
}
