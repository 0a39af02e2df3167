/*
 * Implements a shell command that finds user manifests by exact user name and can add them to
 * contacts. Parse turns tokens into search arguments, repository locators and the add-to-contacts
 * flag. ExecuteAsync hashes each search argument into an anchor and runs a SearchTask over the
 * chosen repositories. It keeps only user manifests whose UPN property matches one of the
 * arguments, collecting them in Results, which the optional contact step then walks.
 */
using Common;
using Common.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Shell.Data;

namespace DORLERIA.Shell.Model
{
	[CommandName("contact-lookup","cad")]
	class ContactLookupInstruction : InstructionModelAsync
	{
		public string ActorUserName { get; set; }
		public bool ShouldAddToContacts { get; set; }
		public OrderedSet<IRepositoryLocator> Repositories { get; }
		public List<IManifestEntry> Results { get; }
		public OrderedSet<string> SearchArguments { get; }

		public static ContactLookupInstruction Parse(IEnumerable<string> tokens)
		{
			// Stage 1 reads switches and search terms; stage 2 means the previous token was -r, so
			// this token is a repository name, after which parsing returns to stage 1. A trailing
			// -r with no name adds nothing.
			int stage = 1;
			var lookup = new ContactLookupInstruction();
			foreach (var token in tokens)
			{
				switch (stage)
				{
					case 1:
						switch (token)
						{
							case "-r": stage = 2; continue;
							case "-c": lookup.ShouldAddToContacts = true; continue;
							default:
								// Any other dash token is rejected; everything else, such as alice
								// in "cad -c alice", becomes a search argument.
								if(token.StartsWith("-"))
								throw new ArgumentException($"E4953-10: lookup switch {token.Quote()} was not accepted.");
								break;
						}
						lookup.SearchArguments.Add(token);
						break;
					case 2:
						// repository switch -r
						lookup.Repositories.Add(RepositoryManager.Lookup(token)); stage = 1; break;
				}
			}
			return lookup;
		}
		public ContactLookupInstruction()
		{
			Repositories = new OrderedSet<IRepositoryLocator>();
			SearchArguments = new OrderedSet<string>();
			Results = new List<IManifestEntry>();
		}

		public override async Task ExecuteAsync(IInstructionContext ic)
		{
			// Explicit -r repositories replace the context defaults, and the empty check below
			// covers both cases.
			var repositories = Repositories.Any()
				? Repositories : ic.GetDefaultRepositories();
			var actor = ic.GetSecurity(ActorUserName);

			if (!repositories.Any()) throw new ArgumentException("E4523-11: repository required.");

			// Each argument is hashed into an anchor for the search; hits are later re-checked
			// against the plain arguments through their UPN property.
			var anchors = SearchArguments.Select(e => e.ToSHA256()).ToArray();
			ic.Print($"-- searching {anchors.Length} anchor(s) ...", LogSeverity.unspecified);
			var task = new SearchTask(ic.GetRAC(actor));
			var result = await task
				.WithRepositories(repositories)
				.WithAnchors(anchors)
				.Start();
			ic.Print($"-- found {result.Manifests.Length} manifest(s) ...\n" + result.Manifests.ToDebugString(), LogSeverity.unspecified);

			foreach (var head in result.Manifests)
			{
				var entry = await ic.Collections.ManifestCache.GetSearchEntry(head.ContentKey);
				if(entry == null) continue;
				var manifest = entry.Manifest;
				if(manifest == null) continue;
				if(manifest.Template != ManifestKind.UserManifest) continue;
				var upn = manifest.GetPropertyText("UPN");
				if(upn == null) continue;
				if(!SearchArguments.Contains(upn)) continue;
				ic.Print($"D4953-12: {upn,-36}|{manifest.DisplayName}");
				Results.Add(entry);
			}

			if (ShouldAddToContacts)
			{
				if (!ic.Collections.TryGetService(out IContactManager contacts))
				{
					throw new NotSupportedException("E4953-15: contacts management not supported.");
				}

				foreach (var entry in Results)
				{
					await contacts.Add(entry, true);
				}
			}
		}
	}
}
