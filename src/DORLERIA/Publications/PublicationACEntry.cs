/*
 * Pairs a user name with a permission. The name is validated in the constructor, so every entry
 * holds a non-null name accepted by UserNameValidator.
 */
using DORLERIA.Validation;
using Common;

// ReSharper disable once CheckNamespace
namespace DORLERIA.Publications;

public class PublicationACEntry
{
    public PublicationACEntry(string upn, PublicationPermission permission)
    {
        UPN = ValidateUserName(upn);
        Permission = permission;
    }

    public PublicationPermission Permission { get; }
    public string UPN { get; }

    /// <summary>
    /// A null name throws ArgumentNullException, and a name the validator rejects throws
    /// ArgumentException quoting the name.
    /// </summary>
    private static string ValidateUserName(string? upn)
    {
        if (upn == null)
        {
            throw new ArgumentNullException(nameof(upn));
        }

        if (!UserNameValidator.IsValidUserName(upn))
        {
            throw new ArgumentException("E4511-16: username " + upn.Quote() + " malformed.");
        }

        return upn;
    }
}
