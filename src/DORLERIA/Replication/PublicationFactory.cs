/*
 * Builds the content that gets written for publications. A change-set publication is serialized
 * with the shared ReplicationDataSerializer. When the instance has an ISecurityProtocolProtection,
 * the bytes are wrapped in a ProtectedPublication carrying the instance's key identifier;
 * otherwise the plain bytes are used after a warning. Manifest headers take a separate static
 * path: an IPublicationProtection protects the bytes and records where its cryptogram can be
 * fetched, then the content key is hashed and ACL entries are copied into reader, writer and owner
 * lists. A change set itself is first written as XML to a repository stream, and that stream's
 * locator is embedded in the publication.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Threading.Tasks;

using Common;

using DORLERIA.Extensions;
using DORLERIA.Changes;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories.Data;
using DORLERIA.Replication.Data;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Serialization;
using DORLERIA.Streams;
using DORLERIA.Streams.Data;
using DORLERIA.Repositories;

using Security.Interfaces;
using Security;


namespace DORLERIA.Replication
{
	public class PublicationFactory
	{
		/// <summary>
		/// One serializer instance is shared by all factory instances and the static methods.
		/// </summary>
		protected static readonly ReplicationDataSerializer Serializer = new ReplicationDataSerializer();

		protected string KeyIdentifier { get; }
		protected ISecurityProtocolProtection Protection { get; }

		private static IRepositoryManager RM => Repositories.RepositoryManager.Instance;

		/// <summary>
		/// Both arguments are optional, but a protection without a key identifier makes every
		/// protected change-set publication throw in CreateProtectedPublication.
		/// </summary>
		public PublicationFactory( ISecurityProtocolProtection protection = null , string keyid = null ) 
		{
			Protection = protection;
			KeyIdentifier = keyid;
		}

		protected void Warning( bool condition , string message , params object[] data )
		{
			if( false == condition ) return;
			Log.CreateWarning().WithHeader( "[{0,-30}] {1}" , "DORLERIAReplicationDA" , message ).WithData( data ).Submit();
		}

		protected void Check( bool condition , string message = null )
		{
			if( false == condition )
				throw new ApplicationException( message ?? $"M4539-06: publication factory CHECK." );
		}

		public PublicationWriteParameters GetPublicationWriteParameters( StreamReplicationStatus srs )
		{
			// Builds the publication from the stream locator already held by the replication
			// record, so no change-set content is serialized again here.
			var changeset = this.CreateChangeSetPublication( srs.Locator , srs.ChangeSetIdentifier , srs.ChangeSetTime , srs.Author );
			return GetPublicationWriteParameters( changeset );

		}

		public PublicationWriteParameters GetPublicationWriteParameters( ChangeSetPublication publication )
		{
			var result = new PublicationWriteParameters();

			// LoadPublicationChangeSet expects this same content-type string and warns on any
			// other.
			result.ContentType = "x-application/aonrpl-4271-07-03";

			byte[] serialized = Serializer.SerializeToArray( publication );
			if( null != Protection )
			{
				result.Content = CreateProtectedPublication( serialized );
			}
			else
			{
				Warning( true , "W4398-04: unprotected change-set publication." );
				result.Content = serialized;
			}

			return result;
		}

		public static async Task<PublicationWriteParameters> GetPublicationWriteParameters( PublicationManifestHeader pmheader , PublicationACL acl = null , IPublicationProtection Protection = null )
		{
			var result = new PublicationWriteParameters();
			if( null != Protection )
			{
				// The header is serialized before protection, and the cryptogram content key and
				// its locations are stored beside the protected bytes;
				// PublicationProtectionExtensions.Pull later uses exactly those locations to fetch
				// the key.
				var content = await Protection.ProtectContent( Serializer.SerializeToArray( pmheader ) );
				var source = new CryptogramSource();
				source.ContentKey = Protection.CryptogramContentKey;
				source.Locations = Protection.Locations.ToList();

				var wrapper = new ProtectedPublication();
				wrapper.KeySource = source;
				wrapper.ProtectedContent = content;
				result.Content = Serializer.SerializeToArray( wrapper );
			}
			else
			{
				result.Content = Serializer.SerializeToArray( pmheader );
			}

			// ContentKey is the SHA-256 of the final bytes, so for protected content it hashes the
			// serialized wrapper, not the plain header.
			result.ContentKey = result.Content.ToSHA256();
			ApplyAccessControl( result , acl );

			return result;
		}

		// =========================================================================
		// PACKAGING
		//
		public ChangeSetPublication CreateChangeSetPublication( ChangeSet cset )
		{
			// Blocks on the asynchronous repository write with .Result, so the calling thread
			// waits until the change set is stored.
			var locator = SerializeChangeSetToLocator( cset ).Result;
			// A missing ChangeTime becomes default(DateTime), and an Author that is not a string
			// becomes null.
			return CreateChangeSetPublication( locator , cset.ID , cset.ChangeTime.GetValueOrDefault() , cset.Author as string );
		}

		/// <summary>
		/// Creates publication item for the change-set given by its parameters.
		/// </summary>
		/// <param name="locator"></param>
		/// <param name="changesetid"></param>
		/// <param name="changesettime"></param>
		/// <param name="author"></param>
		/// <returns></returns>
		public ChangeSetPublication CreateChangeSetPublication( IStreamLocator locator , string changesetid , DateTime changesettime , string author )
		{
			var result = new ChangeSetPublication
			{
				ChangeSetIdentifier = changesetid,
				ChangeSetTime = changesettime,
				EncodedLocator = locator.EncodedData,
				Author = author,
			};

			return result;
		}

		public static void ApplyAccessControl( PublicationWriteParameters result , PublicationACL acl )
		{
			if( null != acl )
			{
				// Entries are grouped by permission, and each group replaces the matching list:
				// read:a, owner:b, read:c gives Readers [a, c] and Owners [b] and leaves Writers
				// as it was. A null ACL changes nothing.
				foreach( var grouping in acl.Entries.GroupBy( e => e.Permission ) )
				{
					switch( grouping.Key )
					{
						case PublicationPermission.read:
							result.Readers = grouping.Select( u => u.UPN ).ToList();
							break;

						case PublicationPermission.write:
							result.Writers = grouping.Select( u => u.UPN ).ToList();
							break;

						case PublicationPermission.owner:
							result.Owners = grouping.Select( u => u.UPN ).ToList();
							break;
					}
				}
			}
		}

		public static async Task<IStreamLocator> SerializeChangeSetToLocator( ChangeSet cset )
		{
			// The stream stays open until the awaited write completes, because the await sits
			// inside the using block.
			using( var rawstream = new DORLERIAStream() )
			{
				new XmlChangeSetSerializer().Write( cset , rawstream );
				return await RM.GetWriter().WriteAsync( rawstream.Locator );
			}
		}

		
		private byte[] CreateProtectedPublication( byte[] plaincontent )
		{
			// Throws ApplicationException E4539-05 when no key identifier was given, before
			// anything is protected.
			Check( null != this.KeyIdentifier , "E4539-05: key-identifier required." );

			var publication = new ProtectedPublication();
			publication.ProtectedContent = this.Protection.Protect( plaincontent );
			publication.KeyIdentifier = this.KeyIdentifier;
			return Serializer.SerializeToArray( publication );
		}
	}
}
