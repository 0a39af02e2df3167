/*
 * Abstract, member-less base for the storage method types.
 */
namespace Security.Methods
{
    public abstract class StorageMethod : SecurityMethod
    {
    }
}
