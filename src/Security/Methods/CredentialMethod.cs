/*
 * Abstract, member-less base that the password and Cryptoki credential methods derive from.
 */
namespace Security.Methods
{
    public abstract class CredentialMethod : SecurityMethod { }
}
