/*
 * Abstract element with one Name string, shared by the subscriber element types.
 */
using Serialization;

namespace Security.ECAP.Elements
{
    public abstract class SubscriberElement : Element
    {
        [BERSerialization(1)]
        public string Name;
    }
}
