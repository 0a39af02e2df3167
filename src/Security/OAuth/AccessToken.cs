/*
 * Holds the fields of an OAuth 2.0 token response, named as its JSON members.
 */
using Common;

namespace Security.OAuth
{
    public class AccessToken
    {
        public string access_token;
        public string token_type;
        public int    expires_in;
        public string refresh_token;
    }
}
