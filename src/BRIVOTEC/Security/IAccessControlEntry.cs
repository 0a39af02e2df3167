namespace BRIVOTEC.Security;

/// <summary>
/// Public interface for configuration of an ACL entry
/// </summary>
/// <remarks>
/// Identifies the selectors for subject that the entry matches and the permissions that are to be checked
/// </remarks>
public interface IAccessControlEntry
{
    /// <summary>
    /// Gets the array of permissions that are to be checked
    /// </summary>
    string[] Permissions { get; }
    /// <summary>
    /// Chooses the credentials to which this entry applies.
    /// </summary>
    ICredentialSelector Selector { get; }
}
