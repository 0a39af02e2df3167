/*
 * Symmetric key handle whose GetKey returns the _keymat array that subclasses assign.
 */
using Security.Interfaces;

namespace Security.Methods.Symmetric
{
    public abstract class StaticSymmetricKey : ISymmetricKeyHandle
    {
        protected byte[] _keymat;

        public byte[] GetKey()
        {
            return _keymat;
        }
    }
}
