/*
 * Adds nothing to CompactCatalog02Records; derived classes reach it through the protected
 * constructor.
 */
using System.ComponentModel.Design;
using Common;
using Security.Interfaces.Catalogs;

namespace Security.Catalogs.Implementation.Compact
{
    abstract class CompactCatalog0Z : CompactCatalog02Records
    {
        protected CompactCatalog0Z()
        {
        }
    }
}
