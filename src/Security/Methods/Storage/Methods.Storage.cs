/*
 * Declares a file storage method that takes all of its behavior from StorageMethod.
 */
using Security.Interfaces;
using Security.Handles;
using Security.Exceptions;
using Security.Principals;
using Common;
using Security.Interfaces.Protection;
using Security.Interfaces.Principals;

namespace Security.Methods.Storage
{
    public class FileStorageMethod : StorageMethod
    {
        
    }
}
