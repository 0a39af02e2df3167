using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Security.P5191
{
    /// <summary>
    /// Both delegates must be assigned before Transact runs, since one supplies the local
    /// credential and the other accepts or rejects the remote one.
    /// </summary>
    public interface IP5191Context
    {
        /// <summary>
        /// Delegate to be called to select local credential to be used while making an EKE guarded transaction.
        /// </summary>
        Func<IP5191Credential> SelectCredential { get; set; }
        /// <summary>
        /// Delegate to be called to validate a remote credential received during an EKE guarded transaction.
        /// </summary>
        Func<IP5191Credential, bool> ValidateCredential { get; set; }
        /// <summary>
        /// Asynchronously make a message transaction using EKE protocol.
        /// </summary>
        /// <param name="content">Message content to be send to remote endpoint.</param>
        /// <returns>Awaitable task containing message content received from remote endpoint.</returns>
        Task<byte[]> Transact(byte[] content);
        /// <summary>
        /// Get a shared symmetric session key based on an exchange of control tweaks over established EKE transport encryption.
        /// </summary>
        /// <param name="isresponder">Role of local endpoint in the transaction.</param>
        /// <param name="tweak">Tweak to salt the key with.</param>
        /// <returns>Symmetric session key.</returns>
        byte[] DeriveSessionKey(bool isresponder, byte[] tweak);
        /// <summary>
        /// Check if a transaction has been completed, either successful or not.
        /// </summary>
        bool IsCompleted { get; }
        /// <summary>
        /// Get a credential describing a remote endpoint having participated in the transaction.
        /// </summary>
        IP5191Credential RemoteCredential { get; }
        /// <summary>
        /// Get an exception describing a failure to complete a transaction. 
        /// </summary>
        Exception Error { get; }
    }
    /// <summary>
    /// Describes an object being used as a cryptographic credential in an EKE transaction.
    /// </summary>
    public interface IP5191Credential
    {
        /// <summary>
        /// Indicate the credential has a valid X509 certificate.
        /// </summary>
        bool IsX509 { get; }
        /// <summary>
        /// Produce the exportable credential data from the credential.
        /// </summary>
        P5191CredentialData Export();
        /// <summary>
        /// Get the X509 certificate for this credential.
        /// </summary>
        X509Certificate2 GetX509Certificate();
    }
    /// <summary>
    /// Describes the export format of an EKE transaction credential.
    /// </summary>
    public enum P5191CredentialFormat
    {
        /// <summary>
        /// Credential data carries either a full X509 certificate or only a bare public key.
        /// </summary>
        X509,
        PublicKey
    }
}
