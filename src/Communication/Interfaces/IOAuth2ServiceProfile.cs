/*
 * Describes one OAuth2 service by name, server URL and client credentials.
 */
namespace Communication.Interfaces {
    public interface IOAuth2ServiceProfile {

        string Name { get; }

        string ServerURL { get; }

        string ClientID { get; }

        string ClientSecret { get; }
    }
}
