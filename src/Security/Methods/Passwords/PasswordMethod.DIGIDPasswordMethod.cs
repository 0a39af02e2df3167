/*
 * Password method subtype that declares no members of its own.
 */
namespace Security.Methods.Passwords
{
    public class DIGIDPasswordMethod : PasswordMethod
    {
    }
}
