/*
 * Subtype of PasswordMethod that declares no members of its own.
 */
namespace Security.Methods.Passwords
{
    public class DIGIDActivationMethod : PasswordMethod
    {
    }
}
