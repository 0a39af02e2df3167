/*
 * DNS operation codes stored pre-shifted by 11 bits: 2048 is 1 << 11, 4096 is 2 << 11.
 */
namespace Communication.Interfaces.DNS.Query
{
    public enum OperationCode
    {
        QUERY = 0,
        IQUERY = 2048,
        STATUS = 4096,
    }
}
