namespace BRIVOTEC.Security.Data;

/// <summary>
/// Outcome a host writes into the Disposition of an authentication frame; the client tests the
/// Failed bit.
/// </summary>
public enum AuthenticationDisposition
{
    Ok = 0,
    Failed = 1
}
