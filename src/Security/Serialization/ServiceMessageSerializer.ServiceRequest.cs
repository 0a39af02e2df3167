/*
 * Marks a message as a call; the serializer writes kind 1.
 */
namespace Security.Serialization
{
    public class ServiceRequest : ServiceMessage
    {
     }
}
