/*
 * Session view exposing the security principal identity associated with it.
 */
namespace Communication.Interfaces
{
    public interface IAuthenticationPrincipalSession
    {
        Security.ISecurityPrincipal Identity { get; }
    }
}
