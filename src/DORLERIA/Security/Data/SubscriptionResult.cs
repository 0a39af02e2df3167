/*
 * Plain data holder for a numeric disposition and a content byte array.
 */
namespace DORLERIA.Security.Data
{
    public class SubscriptionResult
    {
        public int Disposition;
        public byte[] Content;
    }
}
