namespace Security.Methods.Asymmetric
{
    /// <summary>
    /// Marks a method that holds a public key.
    /// </summary>
    public interface IAsymmetricPublicKey
    {
    }

    /// <summary>
    /// Marks a method that holds a private key.
    /// </summary>
    public interface IAsymmetricPrivateKey
    {
    }
}
