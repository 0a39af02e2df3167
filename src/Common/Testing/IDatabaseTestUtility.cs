/*
 * Disposable test helper exposing a single Purge operation, tagged with the object factory
 * attribute.
 */
using System;

namespace Common.Testing
{
    [Common.ObjectFactoryAttribute]
    public interface IDatabaseTestUtility : IDisposable
    {
        void Purge();
    }
}
