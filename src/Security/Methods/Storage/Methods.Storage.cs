using Security.Interfaces;
using Security.Handles;
using Security.Exceptions;
using Security.Principals;
using Common;
using Security.Interfaces.Protection;
using Security.Interfaces.Principals;
using Security.Serialization.Asn.Interchange.Secret;
using Security.Serialization.Asn.Interchange.Public;

namespace Security.Methods.Storage
{
    public class FileStorageMethod : StorageMethod
    {
        
    }
}
