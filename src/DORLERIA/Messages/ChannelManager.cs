/*
 * Builds the ChannelParameters that a message channel needs (security context, queue identifier
 * and repository locators) in three ways: from a stored MessageChannelBinding through a
 * certificate manager, from a security context and one repository already at hand, or by resolving
 * a user name asynchronously. The first and third overloads turn repository location strings into
 * locators through RepositoryManager.Lookup; the second takes the given locator as it is. Only the
 * user-name overload sets AnchorKind.
 */
namespace DORLERIA.Messages {

	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;
	using Abstract;
	using DORLERIA.Changes;
	using Common;
	using DORLERIA.Interfaces;
	using Common.Collections;
	using DORLERIA.Repositories;
	using DORLERIA.Security;
	using DORLERIA.Notifications;
	using DORLERIA.Exceptions;
	using DORLERIA.Manifest;
	using DORLERIA.Security.Data;
	using global::Security.Context;
	using DORLERIA.Publications.Data;
	using DORLERIA.Publications;

	public static class ChannelManager {

		public static ChannelParameters GetChannelParameters(MessageChannelBinding binding, ICertificateManager certmgr) {
			var parameters = new ChannelParameters {
				Security = certmgr.LookupContext(binding.OwnerName),
				QueueIdentifier = binding.QueueIdentifier
			};
			// When the binding carries no repository list, Repositories keeps whatever
			// ChannelParameters starts with and Lookup is never called.
			var repositories = binding.Repositories;
			if (repositories != null)
				parameters.Repositories = repositories.Select(r => RepositoryManager.Lookup(r)).ToList();

			return parameters;
		}

		public static ChannelParameters GetChannelParameters( ISecurityContext security, IRepositoryLocator repository, string? qid = null) {
			// Both arguments are required, so the result always holds exactly one repository.
			if (security == null) throw new ArgumentNullException(nameof(security));
			if (repository == null) throw new ArgumentNullException(nameof(repository));

			var parameters = new ChannelParameters {
				Security = security,
				QueueIdentifier = qid,
				Repositories = new List<IRepositoryLocator>()
			};
			parameters.Repositories.Add(repository);
			return parameters;
		}

		public static async Task<ChannelParameters> GetChannelParameters(String username,  ICertificateResolver resolver, 
						String? qid = null) {
			// A resolved result whose Security is not an ISecurityContext becomes an
			// ApplicationException, with the resolver's own error as the inner exception.
			if (resolver == null) throw new ArgumentNullException(nameof(resolver));
			if(username == null) throw new ArgumentNullException(nameof(username));
			var cr = await resolver.Lookup(username);
			if (cr.Security is ISecurityContext security) {
				// An ordered set keeps the security context's repositories first and removes
				// duplicates from the manifest entry's content repositories, which join those of
				// its source (where it was found, or the collection holding it) and its manifest's.
				OrderedSet<String> repositories = new OrderedSet<String>();
				repositories.AddRange(security.GetRepositoryURIs());
				if (cr.GetManifestEntry() is IManifestEntry mentry) 
					repositories.AddRange(mentry.GetContentRepositories().GetRepositories().Locations);
				// Repositories keeps the set's order, so the security context's URIs are looked up
				// before any that come from the manifest entry.
				var result = new ChannelParameters {
					AnchorKind = "notification",
					Security = cr.Security,
					QueueIdentifier = qid,
					Repositories = repositories.Select(RepositoryManager.Lookup).ToList(),
				};
				return result;
			}
			else throw new ApplicationException($"E5000-08: user {username.Quote()} was not resolved.",
				cr.Error);
		}
	}
}
