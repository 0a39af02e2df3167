/*
 * Record carrying a CUBE MI client's logical address and implementation name.
 */
namespace BRIVOTEC.MIF.Data
{
    public class CubeMifClientMI
    {
        public string? LogicalAddress;

        public string? Implementation;
    }
}
