/*
 * Abstract, member-less base for protection methods, including the symmetric ones.
 */
namespace Security.Methods
{
    public abstract class ProtectionMethod : SecurityMethod
    {
    }
}
