/*
 * Publishes one fixed list of runtime types through the ITypeSet contract: a static array built
 * once from typeof expressions, and one accessor that hands it back. The list mixes namespace
 * classes, comparer strategies, content and stream types, repository, publication, certificate,
 * notification and mount types, exception types and several trace flag classes. Comment headings
 * such as NAMESPACE, CONTENT, EXCEPTIONS and DEBUG TYPES group the entries, and NAMESPACE appears
 * twice. Every entry is a typeof expression, so the compiler checks that each named type exists,
 * and renaming or removing one breaks the build here rather than at run time.
 */
using System;
using System.Collections.Generic;
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Converters;
using DORLERIA.Diagnostics;
using DORLERIA.Exceptions;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Local;
using DORLERIA.Messages.Data;
using DORLERIA.Namespaces;
using DORLERIA.Namespaces.Strategies;
using DORLERIA.Notifications;
using DORLERIA.Notifications.Abstract;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Replication;
using DORLERIA.Serialization;
using DORLERIA.Streams;
using Common;
using DORLERIA.Content.Attributes;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Validation;
using DORLERIA.Content.Streams;
using DORLERIA.Collections.Data;
using DORLERIA.Extensions;
using DORLERIA.Manifest;


namespace DORLERIA.Configuration.Components
{
	/// <summary>
	/// No access modifier is given, so the class is internal and only code in the same assembly can
	/// name it directly. It holds no instance state, so every instance returns the same array.
	/// </summary>
	class DORLERIA_ComponentTypeSet : ITypeSet
	{
		/// <summary>
		/// Filled once by the static initializer when the class is first used. The order written
		/// here is the order callers see from GetTypes. Nothing removes repeats, so a type listed
		/// twice would be returned twice. typeof accepts interfaces and static classes as well as
		/// ordinary classes, which is why extension holders such as NamespaceExtensions can sit
		/// beside interfaces.
		/// </summary>
		private readonly static Type[] _types =
		{
			// NAMESPACE
			typeof(Namespace), typeof(SynchronizedNamespace), typeof(RootNamespace), typeof(NamespaceComparer),
			typeof(ChangeFiltration),
			typeof(InterchangeContent), typeof(AdHocStreamContent),
			typeof(IEncryptedContentReadStream), typeof(IEncryptedContentWriteStream),
			typeof(XmlChangeSetSerializer), typeof(NamespaceExtensions),
			typeof(NamespaceNodeExtensions), typeof(XmlChangeSetExtensions), typeof(DateTimeExtensions),
			typeof(ExternalBindingContent), typeof(TextContent),
			typeof(AnchorData), typeof(AnchorDataConverter), typeof(AnchorDataSerializer),
			typeof(SnapshotCreateParameters),
            typeof(CopyNamespaceComparerStrategy), typeof(DefaultNamespaceComparerStrategy),
            typeof(ForceNamespaceComparerStrategy), typeof(UpdateNamespaceComparerStrategy),
			
			// CONTENT
			typeof(IObjectRepository),
			typeof(VolatileStreamRepository),

			// NAMESPACE
            typeof(ObservableNamespace),

			typeof(LocalFileSystemNamespace),
			typeof(FileStoreIOTraceFlag), typeof(CubeStoreTraceFlag),
			typeof(IStreamRepository4292),
			typeof(IStreamRepositoryAsync), typeof(IPublicationService), typeof(IPublicationEnumerator),
			typeof(IRepositoryConnectivity),
			typeof(IDynamicContentSource),
			typeof(ContentTypeConverter),
			typeof(IStreamRepositoryEnumerable),
			typeof(IStreamRepositoryStreamInfo),
			typeof(IRepositoryLocator), typeof(IStreamContent), typeof(StreamContentExtensions), typeof(RepositoryLocatorExtensions),
			typeof(INamespaceRepositorySelector), typeof(INamespaceWithContainerSupport), typeof(INamespaceChangeSetStores), typeof(INamespaceEvents),
			typeof(ICertificateManager), typeof(DORLERIAManifestTraceFlag),
			typeof(IRepositoryStatusInquiry),
			typeof(PublicationOperations),
			typeof(PublicationResultCollection), typeof(FileSystemOperations), 
			typeof(DORLERIAConfiguration), 
			typeof(ObjectIDFactory), typeof(ICertificateResolver),
			typeof(RepositoryBindParameters), typeof(SimpleRepositoryAccessContext),
			typeof(CertificateUnresolvedException),
			typeof(UserNameValidator), typeof(RepositoryUriValidator),
			typeof(InvalidPasswordException),
			typeof(DORLERIAApplicationTraceFlag),
			typeof(PublicationManifestHeader),
			typeof(PublicationSearchResult),
			typeof(ManifestKind), typeof(ManifestKindClassifier),
			typeof(CollectionUriValidator),
			typeof(CollectionInaccessibleException),
			typeof(IFileSystemProjector),
			typeof(RepositoryLocatorList),
			typeof(ISecurityTransfer),
			typeof(IDistributedLockingService),
			typeof(FileModeExtensions),
			typeof(MessageChannelBinding),
			typeof(CertificateLookupResult),
			typeof(RepositoryTraceFlag),
			typeof(BuiltInResourceMapper),
			typeof(CertificateTrustAssertion),
			typeof(RepositoryAdResult),
			typeof(RepositoryAdCollection),
			typeof(StreamContentTraceFlag),
			typeof(IFileAccessor), typeof(PublicationReference), typeof(SharingParticipant), typeof(SharingRole),
			typeof(RepositoryDriverFactory),
			typeof(INotificationService), typeof(IMessageSpooler),
			typeof(ISubscriptionService),

			typeof(RepositorySettings),
			typeof(IRepositoryPreferences),

			typeof(PublicationACL), typeof(TransformationRules),
			typeof(IPublicationManifest),
			typeof(IRepositoryMonitor),
			typeof(IManifestSource), typeof(IManifestEntry),
			typeof(ICollectionManagerBase),
			typeof(IWorkspace),
			typeof(IAggregateStreamContent),
			typeof(IMountManager),
			typeof(MountMode), typeof(MountTableRecord), typeof(MountTableResult),

			typeof(ICollectionHost), typeof(CollectionMountParameters), typeof(CollectionMountStatus), typeof(ServiceDescriptor), 
			typeof(IWorkspaceServices),
			typeof(IContactManager),
			
			typeof(UriDiscriminator), typeof(PostingResult), typeof(IPostingManager), typeof(IDashboardManager),

			typeof(IPublicationProtection), typeof(CryptogramSource),
			typeof(IContactReference),

			typeof(DORLERIAStatisticsCollector),
			//EXCEPTIONS
			typeof(InvalidHostResponseException),
			typeof(ChannelAdviceException), typeof(ChannelValidationException),
			typeof(PublicationRegistrationException),
			typeof(ManifestRegistrationException),
			typeof(CertificateTrustException),

			typeof(ProgressReportEventHandler), typeof(IProgressReportingSink),
			
			typeof(IRetentionControl),
			typeof(NotificationEventHandler), typeof(INotificationManager),
			typeof(NotificationDispatcher), typeof(INotificationAcquirer),
			typeof(NotificationInfoBase),
			typeof(IPublicationManager),
			typeof(ReplicationIdentifiers),
			//DEBUG TYPES
			typeof(PfxProtectionVerboseTraceFlag),
			typeof(INotificationStore), typeof(InvalidUserNameException), typeof(ManifestKeyword)
        };
		/// <summary>
		/// Returns the shared static array itself, not a copy, typed as IEnumerable&lt;Type&gt;.
		/// Each call enumerates the same entries in declaration order.
		/// </summary>
		public IEnumerable<Type> GetTypes() { return _types; }
	}
}
