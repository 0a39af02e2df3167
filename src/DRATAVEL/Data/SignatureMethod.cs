/*
 * Signature method selector whose zero value is Default.
 */
namespace DRATAVEL.Data
{
    public enum SignatureMethod
    {
        Default = 0,
        P4689 = 1
    }
}
