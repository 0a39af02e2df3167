
/*
 * Two operator priority levels: Addition is 0 and Multiplication is 1.
 */
namespace SQL2DB.LogicalSchema
{
    public enum OperatorPriority
    {
        Addition            = 0x00,
        Multiplication      = 0x01
    }
}
