/*
 * Adds no members; it only links the object-factory layer to the diagnostics layer.
 */
namespace Common.Implementation.TypeResolver
{
    internal abstract class TypeResolver07CodeGeneration : TypeResolver06ObjectFactory
    {
        protected TypeResolver07CodeGeneration()
        {
        }
    }
}
