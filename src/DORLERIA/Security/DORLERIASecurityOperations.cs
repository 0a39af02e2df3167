/*
 * Builds or reuses collection security for a user and collection, then makes sure it has a
 * protection key. The entry point checks the actor, normalizes the collection URI, and keys the
 * object by a SHA-256 of URI and user name through StreamKeyManager. An optional sharing group's
 * participants are applied before the key is acquired. Separate helpers resolve each member of a
 * sharing group to a security context and add it to a participant collection.
 */
using System;
using System.Threading.Tasks;

using Common;

using Security.Context;

using DORLERIA.Extensions;
using DORLERIA.Collections;
using DORLERIA.Validation;

using DORLERIA.Streams;
using DORLERIA.Streams.Caching;
using DORLERIA.Security.Data;
using DORLERIA.Security.Collections;

using DORLERIA.Publications;
using DORLERIA.Security.Publications;

namespace DORLERIA.Security
{
	// EXTENSION: ISecurityContext

	public static class DORLERIASecurityOperations
	{
		public static async Task<ICollectionSecurity> AcquireCollectionSecurity(this ISecurityContext security, string collectionuri, IRepositoryLocator repository = null, bool allowcreate = false, ICertificateResolver resolver = null, SharingGroup sgroup = null)
		{
			return await AcquireCollectionSecurity
			(
				new CollectionSecurityParameters()
				{
					Actor = security,
					CollectionURI = collectionuri,
					Repository = repository,
					AllowCreate = allowcreate,
					Resolver = resolver, 
					SG = sgroup
				}
			);
		}

		public static async Task<ICollectionSecurity> AcquireCollectionSecurity(CollectionSecurityParameters p)
		{
			ValidateSecurityContext(p.Actor);

			// A null normalized URI still yields a key, made from an empty URI part, a colon and
			// the user name.
			var curi = CollectionUriValidator.NormalizeCollectionURI(p.CollectionURI);

			// The same collection URI and user name always give the same key, so they attach to
			// the same key slot.
			var mask = (curi?.ToString() + ':' + p.Actor.UserName).ToSHA256();

			var csec = StreamKeyManager.Attach<CollectionSecurity>
			(
				mask,
				k => new CollectionSecurity(p)
			);

			if (p.SG != null)
			{
				csec.Participants.Apply(p.SG);
			}

			// allowcreate is passed through; whether a missing key is made depends on
			// AcquireProtectionKey.
			await csec.AcquireProtectionKey(p.AllowCreate);
			
			return csec;
		}

		public static async Task ApplySharingGroup(this ICollectionSecurity colsec, SharingGroup sgroup, ICertificateResolver resolver)
		{
			await colsec.Participants.ApplySharingGroup(sgroup, resolver);
		}

		public static async Task ApplySharingGroup(this ParticipantCollection pcol, SharingGroup sgroup, ICertificateResolver resolver = null)
		{
			// An explicit resolver wins over the collection's own resolver; if both are null the
			// call throws before any participant is touched.
			resolver = resolver ?? pcol.Resolver ?? throw new ArgumentNullException(nameof(resolver));

			// Participants are resolved in order and added one by one, so a failure on the third
			// leaves the first two added.
			foreach (var p in sgroup.Participants)
			{
				var r = await resolver.Lookup(p.UserName);

				var x = r.Error;

				if (x != null)
				{
					throw new ApplicationException($"E4526-01: user {p.UserName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not resolved.", x);
				}

				pcol.Add(r.Security);
			}
		}

		public static IPublicationProtection CreatePublicationProtection(ISecurityContext actor)
		{
			return new PublicationProtection4999(actor);
		}

		#region Helpers

		/// <summary>
		/// Throws ArgumentException rather than ArgumentNullException for a null context.
		/// </summary>
		private static ISecurityContext ValidateSecurityContext(ISecurityContext security)
		{
			if (security == null) throw new ArgumentException("E4942-06: security context required.");

			return security;
		}
		#endregion
	} // class DORLERIASecurityOperations
} // DORLERIA.Security
