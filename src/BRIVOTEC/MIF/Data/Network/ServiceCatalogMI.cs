/*
 * Self record of a service catalog accessor, holding the accessor's assembly-qualified type name.
 */
using Common;
using Common.Xml;
using MIF;
using MIF.Data;
using MIF.Data.Attributes;

namespace BRIVOTEC.MIF.Data.Network
{
    public class ServiceCatalogMI
    {
        public string? Implementation;
    }
}
