/*
 * Defines certificate content formats and kinds of user base name; each enum has a zero member for
 * the unset or invalid case.
 */
namespace DORLERIA.Security.Data
{
    public enum CertificateContentFormat
    {
        Unspecified = 0,
        X509 = 1,
        PKCS7 = 2,
    }

    public enum UserBaseNameKind
    {
        Invalid = 0,
        EmailName = 1,
        HostName = 2,
        Identifier = 3,
    }
}
