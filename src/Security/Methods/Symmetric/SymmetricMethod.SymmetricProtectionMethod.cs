/*
 * Abstract, member-less base that the tagged symmetric protection methods derive from.
 */
using Security.Serialization;

namespace Security.Methods.Symmetric
{
    public abstract class SymmetricProtectionMethod : ProtectionMethod
    {
    }
}
