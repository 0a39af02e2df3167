/*
 * Holds a mail address with an optional display name and renders it for a header, encoding only
 * the display name.
 */
namespace Serialization.MIME
{
    public class MimeMailAddress
    {
        public string Address;
        public string DisplayName;

        public MimeMailAddress()
        {
        }

        public string GetEncodedForHeader()
        {
            if (DisplayName != null)
            {
                return HeaderEncoding.EncodeDisplayName(DisplayName) + " <" + Address + ">";
            }
            else
            {
                // With no display name the address is returned bare, without angle brackets.
                return Address;
            }
        }
    }
}
