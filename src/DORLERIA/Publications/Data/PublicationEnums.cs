/*
 * Defines the enums for publications: message disposition and origin, binding disposition, event
 * kind, sharing role and signature disposition. Most of them use spaced values rather than
 * consecutive integers, so a value cannot be found by counting members.
 */
namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// None is 0, so a default-initialised MessageDisposition reads as None.
    /// </summary>
    public enum MessageDisposition
    {
        None = 0,
        Draft = 100,
        Sent = 200,
        Received = 300,
        Read = 330,
        Deleted = 900,
    }

    public enum MessageOrigin
    {
        None = 0,
        Publication = 1,
        Table = 2,
    }

    public enum PublicationBindingDisposition
    {
        Unspecified = 0,
        Attached = 1,
        Detached = 2,
        Published = 100,
        Found = 200,
        Generated = 600,
        Failed = 900,
    }

    public enum PublicationEventKind
    {
        Unspecified = 0,
        Published = 1,
        Announcement = 2,
        Honored = 3,
        Mounted = 4,
        UnMounted = 5,
    }

    /// <summary>
    /// Values rise from Reader to Owner in declaration order, and Unspecified is 0.
    /// </summary>
    public enum SharingRole
    {
        Unspecified = 0,
        Reader = 10,
        Recipient = 11,
        Publisher = 20,
        Contributor = 50,
        Administrator = 90,
        Owner = 100,
    }

    /// <summary>
    /// Unvalidated is 0, so a default-initialised SignatureDisposition reads as Unvalidated.
    /// </summary>
    public enum SignatureDisposition
    {
        Unvalidated = 0,
        Valid = 200,
        NotValid = 400,
        NotPresent = 404,
        Failed = 500,
    }
}
