/*
 * Read-only view of a MIME header exposing its name, value and a base value.
 */
namespace Serialization.MIME
{
    public interface IMimeHeader
    {
        string Name { get; }
        string Value { get; }
        string BaseValue { get; }
    }
}
