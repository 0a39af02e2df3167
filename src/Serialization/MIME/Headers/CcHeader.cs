/*
 * Cc header type; all parsing and storage come from ToHeader.
 */
namespace Serialization.MIME.Headers
{
    public class CcHeader : ToHeader
    {
        public CcHeader(string key, string value) : base(key, value)
        {
        }
    }
}
