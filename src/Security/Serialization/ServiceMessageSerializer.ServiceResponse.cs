/*
 * Marks a message as a reply; the serializer writes kind 2.
 */
namespace Security.Serialization
{
    public class ServiceResponse : ServiceMessage
    {
    }
}
