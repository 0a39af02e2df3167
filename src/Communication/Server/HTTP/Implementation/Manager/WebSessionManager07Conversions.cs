/*
 * Builds the data objects for new sessions and for persistence requests. ConvertToManifest gives
 * each manifest 32 random bytes from a cryptographic generator, a unique timestamp and, for an
 * HttpContextBase, the user agent. CreatePersistRequest fills a write request only when the value
 * is null or IWebSessionSerializable and returns null otherwise; SessionAuthenticationData values
 * also carry a network copy.
 */
using Common;
using Communication.Interfaces;
using Communication.Server.HTTP.Messages;
using System.Security.Cryptography;
using System.Web;

namespace Communication.Server.HTTP.Implementation.Manager;

public abstract class WebSessionManager07Conversions : WebSessionManager04Authentication
{
    protected SessionManifest ConvertToManifest (object context)
    {
        var manifest = new Communication.Interfaces.SessionManifest();
        var random = new byte[32];  
        // 256-bit random part of the unique session identifier.

        RandomNumberGenerator.Create().GetBytes(random);

        manifest.UniqueRandom = random;
        manifest.CreationTimeStamp = DateTimeEncoding.EncodeU10(UniqueTimeSource.GetUniqueTime());

        // Any other context type, or null, leaves UserAgent unset.
        var c = context as HttpContextBase;
        if (c != null)
            manifest.UserAgent = c.Request?.UserAgent;

        return manifest;
    }

    protected SessionManagerWriteRequest CreatePersistRequest (IWebBrowserSession session, string key, object value)
    {
        var request = new SessionManagerWriteRequest();

        // Content and ContentType are written straight into the request through out parameters; a
        // false result discards the whole request.
        if(ExtractContent(value, out request.Content, out request.ContentType))
        {
            request.Timestamp = UniqueTimeSource.GetUniqueTime();
            request.SessionIdentifier = session.SessionIdentifier;
            request.ItemKey = key;
            var sad = value as SessionAuthenticationData;

            if(sad != null)
                request.SAD = sad.CloneForNetwork();
        }
        else
            request = null;

        return request;
    }

    protected SessionManagerLookupRequest CreateLookupRequest (IWebBrowserSession session, string key)
    {
        var request = new SessionManagerLookupRequest();
        request.SessionIdentifier = session.SessionIdentifier;
        request.ItemKey = key;
        return request;
    }

    /// <summary>
    /// A null value counts as extractable with null content and type; only IWebSessionSerializable
    /// values go through the serializer.
    /// </summary>
    private bool ExtractContent (object value, out byte[] content, out string contenttype)
    {
        contenttype = null;
        content = null;

        if(value == null)
            return true;

        if(value is IWebSessionSerializable)
        {
            SessionDataSerializer.Serialize(value, out contenttype, out content);
            return true;
        }

        return false;
    }
}
