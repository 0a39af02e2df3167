/*
 * Password method subtype that adds no derivation logic of its own.
 */
namespace Security.Methods.Passwords
{
    public class PBKDF2PasswordMethod : PasswordMethod
    {
    }
}
