/*
 * Unmount options: Default is 0, ByName is 1 and Current is 2.
 */
using Op = SQL2DB.Op;

namespace SQL2DB.Op.Catalog
{
    public enum CatalogUnMountOption
    {
		Default	= 0,
		ByName = 1,
		Current = 2
    }
}
