/*
 * Opens an authentication session for an argument against a given service.
 */
namespace Communication.Interfaces.Mail {
    public interface IMailAuthenticationManager {

        Security.Interfaces.Authentication.IAuthenticationSession Open(object argument, object service);
    }
}
