
/*
 * Three kinds of content disposition: main content, attachment or inline.
 */
namespace Serialization.MIME.Headers
{
    public enum ContentDispositionKind { MainContent, Attachment, Inline }
}
