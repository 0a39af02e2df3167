/*
 * Write result: a single success flag for the write.
 */
namespace Communication.Server.HTTP.Messages
{
    public class SessionManagerWriteResponse
    {
        public bool Success;
    }
}
