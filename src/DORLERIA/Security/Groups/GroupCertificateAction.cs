/*
 * Lists the internal actions on a group certificate, with Unspecified as the zero default.
 */
namespace DORLERIA.Security.Groups
{
    internal enum GroupCertificateAction
    {
        Unspecified = 0,
        Unchanged = 1,
        Publish = 2,
        Conceal = 3,
    }
}
