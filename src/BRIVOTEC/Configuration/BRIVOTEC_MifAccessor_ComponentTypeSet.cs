/*
 * Supplies the MIF accessor factory and converter types through ITypeSet, returning the same
 * static two-entry array on each GetTypes call.
 */
namespace BRIVOTEC.Configuration;

using Common;
using BRIVOTEC.MIF;

internal class BRIVOTEC_MifAccessor_ComponentTypeSet : ITypeSet
{
    private static readonly Type[] _types =
    [
        typeof(CubeMifAccessorFactory),
        typeof(CubeMifConverter),
    ];

    /// <inheritdoc />
    public IEnumerable<Type> GetTypes()
    {
        return _types;
    }
}
