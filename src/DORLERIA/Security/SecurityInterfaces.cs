/*
 * Declares the security contracts used across collections, publications and groups. A protection
 * service creates, opens, loads and saves credentials as security contexts, and a certificate
 * manager registers them and looks them up by user name. Collection security acquires a collection
 * protection key and tracks participants, while publication protection encrypts and decrypts
 * content as byte arrays and pushes to or pulls from a repository. Group contracts apply a sharing
 * group and report a member's status, and a trust monitor registers manifest entries and looks
 * them up by identifier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace DORLERIA.Security
{
    /// <summary>
    /// Unspecified is 0 and therefore the default for this certificate usage.
    /// </summary>
    public enum DORLERIACertificateUsage
    {
        Unspecified = 0,
        ServerAuthentication = 1,
        ClientAuthentication = 2,
    }

    /// <summary>
    /// Extends IDatabaseProtectionService. OpenCredential has three overloads, taking credential
    /// parameters, a single certificate or a certificate collection, and each returns a security
    /// context; Load builds one from a stream.
    /// </summary>
    public interface IAONProtectionService : global::Security.P4363.IDatabaseProtectionService
    {
        PfxCertificateValidator Validator { get; }

        DORLERIA.Security.Data.SecurityStatusResult CreateCredential(DORLERIA.Security.Data.CredentialParameters p);
        global::Security.Context.ISecurityContext OpenCredential(DORLERIA.Security.Data.CredentialParameters p);
        global::Security.Context.ISecurityContext OpenCredential(X509Certificate2 c);
        global::Security.Context.ISecurityContext OpenCredential(X509Certificate2Collection c);
        global::Security.Context.ISecurityContext Load(Stream certdata);
        void Save(global::Security.Context.ISecurityContext s, DORLERIA.Security.Data.CredentialParameters p);
    }

    /// <summary>
    /// RegisterContext returns a security context rather than void. LookupContextAsync accepts an
    /// optional async factory, which defaults to null.
    /// </summary>
    public interface ICertificateManager
    {
        IEnumerable<global::Security.Context.ISecurityContext> Contexts { get; }

        global::Security.Context.ISecurityContext LoadCertificate(Stream source);
        Task<global::Security.Context.ISecurityContext> LoadCertificateAsync(Stream source);
        global::Security.Context.ISecurityContext RegisterContext(global::Security.Context.ISecurityContext context);
        global::Security.Context.ISecurityContext LookupContext(string username, bool nothrow = false);
        Task<global::Security.Context.ISecurityContext> LookupContextAsync(string username, Func<Task<global::Security.Context.ISecurityContext>> factory = null);
    }

    public interface ICertificateResolver
    {
        Task<DORLERIA.Security.Data.CertificateLookupResult> Lookup(string username, DORLERIA.Security.Data.CertificateLookupParameters clp = null);
    }

    /// <summary>
    /// Options is the only settable member; Build returns a bool, and the chain, IsValid and Status
    /// are exposed as read-only properties.
    /// </summary>
    public interface IChainValidator
    {
        X509Certificate2[] CertificateChain { get; }
        bool IsValid { get; }
        ChainOptions Options { get; set; }
        IEnumerable<X509ChainStatusFlags> Status { get; }

        bool Build();
    }

    public interface ICollectionParticipant
    {
        global::Security.Context.ISecurityContext Security { get; }
        DORLERIA.Security.Collections.ParticipantCryptogramInfo Cryptogram { get; }
        string UserName { get; }
    }

    /// <summary>
    /// Carries a string key identifier, a protection algorithm name and a non-nullable publication
    /// time.
    /// </summary>
    public interface ICollectionProtectionKey
    {
        string KeyIdentifier { get; }
        string ProtectionAlgorithm { get; }
        DateTime PublicationTime { get; }
    }

    /// <summary>
    /// PublicationTime is nullable here, unlike on ICollectionProtectionKey, so a caller must
    /// handle a missing time. AcquireProtectionKey, Update and GetProtectionKeys are all
    /// asynchronous.
    /// </summary>
    public interface ICollectionSecurity
    {
        ICollectionProtectionKey CPK { get; }
        global::Security.Context.ISecurityContext Security { get; }
        DORLERIA.Security.Collections.ParticipantCollection Participants { get; }
        DateTime? PublicationTime { get; }
        bool WasKeyCreated { get; }

        Task<DORLERIA.Security.Data.CollectionSecurityStatus> AcquireProtectionKey(bool allowcreate);
        Task<DORLERIA.Security.Data.CollectionSecurityStatus> Update();
        Task<DORLERIA.Security.Data.CollectionProtectionKeySet> GetProtectionKeys();
    }

    public interface ICryptogramHandler
    {
        Task<IPublicationProtection> TryDecrypt(DORLERIA.Security.Data.CryptogramSource source);
    }

    /// <summary>
    /// Combines the member's disposition, group URI, user name and availability with the CPK, the
    /// protection key set, the group certificate data and its encoded form as a byte array.
    /// </summary>
    public interface IGroupMemberStatus
    {
        global::Security.P4536.GroupMemberDisposition Disposition { get; }
        string GroupURI { get; }
        bool IsAvailable { get; }
        string UserName { get; }
        ICollectionProtectionKey CPK { get; }
        DORLERIA.Security.Data.CollectionProtectionKeySet ProtectionKeys { get; }
        global::Security.P4536.Data.GroupCertificateData Data { get; }
        byte[] EncodedGMC { get; }
    }

    public interface IGroupSecurityFactory
    {
        /// <summary>
        /// The repository and actor both default to null, so a mapper can be requested with only a
        /// group URI.
        /// </summary>
        IGroupSecurityMapper GetGroupMapper(string groupuri, IRepositoryLocator repository = null, global::Security.Context.ISecurityContext actor = null);
    }

    /// <summary>
    /// Apply takes a SharingGroup, and GetMemberStatus returns an IGroupMemberStatus.
    /// </summary>
    public interface IGroupSecurityMapper
    {
        Task Apply(DORLERIA.Publications.SharingGroup sgroup);
        Task<IGroupMemberStatus> GetMemberStatus();
    }

    /// <summary>
    /// Adds a security context to a namespace that already combines the database, IO, URI, label
    /// and repository namespace interfaces.
    /// </summary>
    public interface INamespaceWithSecurity : DORLERIA.Database.INamespaceWithDatabase, INamespace, INamespaceIO, DORLERIA.Namespaces.INamespaceWithURI, DORLERIA.Namespaces.INamespaceWithLabel, DORLERIA.Namespaces.INamespaceWithRepository
    {
        global::Security.Context.ISecurityContext Security { get; }
    }

    /// <summary>
    /// ProtectContent and UnProtectContent work on whole byte arrays, not streams. Push returns a
    /// byte array, while Pull takes a repository and a content key.
    /// </summary>
    public interface IPublicationProtection
    {
        bool IsAvailable { get; }
        string KeyIdentifier { get; }
        IEnumerable<string> Locations { get; }
        byte[] CryptogramContentKey { get; }

        /// <summary>
        /// Because this is a params array, callers may pass any number of security contexts,
        /// including none.
        /// </summary>
        Task AddParticipants(params global::Security.Context.ISecurityContext[] participants);
        Task<byte[]> Push(IRepositoryLocator repository);
        Task Pull(IRepositoryLocator repository, byte[] contentkey);
        Task<byte[]> ProtectContent(byte[] plaintext);
        Task<byte[]> UnProtectContent(byte[] ciphertext);
    }

    /// <summary>
    /// Export turns a security context into a byte array under export parameters, and Import
    /// returns a security context built from import parameters.
    /// </summary>
    public interface ISecurityTransfer
    {
        Task<byte[]> Export(global::Security.Context.ISecurityContext context, DORLERIA.Security.Data.SecurityExportParameters parameters);
        Task<global::Security.Context.ISecurityContext> Import(DORLERIA.Security.Data.SecurityImportParameters parameters);
    }

    public interface ISubscriptionService
    {
        Task<DORLERIA.Security.Data.SubscriptionResult> RegisterManifest(DORLERIA.Security.Data.SubscriptionParameters parameters);
    }

    /// <summary>
    /// Register returns a bool. TryLookup is synchronous, whereas Lookup is asynchronous and also
    /// takes a TrustRelation. Invalidate takes one identifier, while Clear takes no arguments.
    /// </summary>
    public interface ITrustMonitor
    {
        bool Register(DORLERIA.Manifest.IManifestEntry mentry);
        DORLERIA.Manifest.IManifestEntry TryLookup(string pid);
        Task<DORLERIA.Manifest.IManifestEntry> Lookup(string pid, TrustRelation rel);
        void Invalidate(string pid);
        void Clear();
    }

    /// <summary>
    /// Unspecified is 0 and therefore the default; this is the relation argument of
    /// ITrustMonitor.Lookup.
    /// </summary>
    public enum TrustRelation
    {
        Unspecified = 0,
        Repository = 1,
        User = 2,
        Generic = 3,
    }
}
