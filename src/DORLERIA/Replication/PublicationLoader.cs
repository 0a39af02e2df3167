/*
 * Reads publications back into change sets. An encoded locator is resolved through LocatorFactory
 * against the given repository, opened as a stream and parsed by XmlChangeSetSerializer. The
 * manifest-header and change-set-publication overloads only pass on the locator and content type.
 * The container variant re-roots the loaded elements under one directory named from the content
 * key. A second extension class has an IPublicationProtection fetch its cryptogram from each
 * listed repository location, collecting failures and throwing them only if the protection is
 * still unavailable afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Common;

using DORLERIA.Extensions;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Serialization;
using DORLERIA.Streams;
using DORLERIA.Changes;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Replication.Data;
using DORLERIA.Security;
using DORLERIA.Security.Data;

namespace DORLERIA.Replication
{
	public static class PublicationLoader
	{
		public static ChangeSet LoadPublicationChangeSetContainer( this PublicationManifestHeader argument , IRepositoryLocator repository = null )
		{
			// load standard change-set conveyed by the publication
			var cset = LoadPublicationChangeSet( argument.EncodedLocator , argument.ContentType , repository );

			// we create proxy change-set that contains single directory change
			// that acts as placeholder for the loaded change-set with all its
			// original elements moved inside the container directory
			Change directory = ChangeSetFactory.Directory( argument.ContentKey.ToBase32() );
			// Example: a change set with elements X and Y and content key K yields a copy of the
			// original header whose only element is the directory Base32(K), holding X and Y.
			directory = directory.WithElements( cset.Elements.ToList() );
			cset = cset.CloneHeader().WithElement( directory );

			return cset;
		}

		public static ChangeSet LoadPublicationChangeSet( this PublicationManifestHeader argument , IRepositoryLocator repository = null )
		{
			return LoadPublicationChangeSet( argument.EncodedLocator , argument.ContentType , repository );
		}
		public static ChangeSet LoadPublicationChangeSet( ChangeSetPublication argument , IRepositoryLocator repository )
		{
			return LoadPublicationChangeSet( argument.EncodedLocator , argument.ContentType , repository );
		}

		public static ChangeSet LoadPublicationChangeSet( byte[] encodedlocator , string contenttype , IRepositoryLocator repository )
		{
			// A mismatched content type is only logged, and parsing still goes ahead with the same
			// serializer.
			if( "x-application/aonrpl-4271-07-03" != contenttype )
				Log.Warning( $"W4395-02: publication content-type {contenttype.Quote()} unexpected, ignored." );

			ChangeSet result = null;
			using( var contentreader = new DORLERIAStream
			(
				new LocatorFactory( repository ).Load( encodedlocator )
			) )
			{
				result = new XmlChangeSetSerializer().Read( contentreader , null );
			}

			return result;
		}
	}

	public static class PublicationProtectionExtensions
	{
		public static async Task Pull( this IPublicationProtection pp , CryptogramSource cysource )
		{
			List<Exception> errors = null;
			// The source, its locations and its content key must all be present; otherwise
			// NotSupportedException is thrown before any pull is tried.
			if( null != cysource && null != cysource.Locations && null != cysource.ContentKey )
			{
				// Every location is tried, even after an earlier one succeeded; each failure is
				// wrapped with the key and location and kept rather than thrown.
				foreach( var location in cysource.Locations )
				{
					try
					{
						var repository = RepositoryManager.Lookup( location );
						await pp.Pull( repository , cysource.ContentKey );
					}
					catch( Exception error )
					{
						errors = errors ?? new List<Exception>();
						var wrapped = new CryptogramRetrievalException( $"W5000-03: failed to pull cryptogram {cysource.ContentKey.To20String()} from {location.Quote()}." , error );
						errors.Add( wrapped );
					}
				}
			}
			else
			{
				throw new NotSupportedException( $"E5000-06: key-source was not supplied." );
			}

			// Collected errors matter only when the protection is still unavailable. Then they are
			// thrown together as an AggregateException, or, when there were none (for example with
			// an empty location list), as a single CryptogramRetrievalException. If the key became
			// available, earlier failures are dropped.
			if( false == pp.IsAvailable )
			{
				if( null == errors )
					throw new CryptogramRetrievalException( "E5000-05: cryptogram retrieval failed." );
				else
					throw new AggregateException( errors );
			}
		}
	}
}
