/*
 * Finds and verifies the manifest that describes a repository. SearchRepositoryManifest reads the
 * session status and turns the repository certificate into the owner's security context. It then
 * searches publications under the repository's anchors and passes each returned header to
 * ValidateManifestHeader, keeping the first one that passes. A failing header is logged and yields
 * null, so the search moves on to the next header. An accepted entry is registered with
 * Collections.Trust before it is returned.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using Common;
using Common.Stateful;
using DORLERIA.Exceptions;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Publications;
using DORLERIA.Messages;
using DORLERIA.Messages.Tables;
using DORLERIA.Security;
using Security.Context;

namespace DORLERIA.Manifest
{
	public class DORLERIARepositoryManifestResolver : StatefulObject
	{
		/// <summary>
		/// Built on first use from the same collection manager that was passed to the constructor.
		/// </summary>
		private readonly Lazy<ICertificateResolver> _certificateresolver;

		protected IManifestCache Cache
		{
			get
			{
				return this.Collections.ManifestCache;
			}
		}

		protected ICertificateResolver CertificateResolver
		{
			get
			{
				return _certificateresolver.Value;
			}
		}

		protected ICertificateManager Certificates
		{
			get
			{
				return this.Collections.Certificates;
			}
		}

		protected ICollectionManager Collections {get;}

		public DORLERIARepositoryManifestResolver(ICollectionManager collections)
		{
			this.Collections = collections ?? throw new ArgumentNullException("collections");

			_certificateresolver
				= new Lazy<ICertificateResolver>(()=>{return new DORLERIACertificateResolver(this.Collections);});
		}

		protected bool Verbose
		{
			get
			{
				return ClassTrace.IsTraceEnabled(typeof(DORLERIARepositoryManifestResolver));
			}
		}

		/// <summary>
		/// A failed check logs a warning only when verbose, but it always throws; callers inside a
		/// try/catch turn that into a logged rejection.
		/// </summary>
		private void Check(bool condition,string message)
		{
			if(!condition)
			{
				Warning(this.Verbose,$"[{this,-30}] #####: CHECK FAILED: {message}");
				throw new System.ApplicationException(message);
			}
		}
		
		public async Task<IManifestEntry> SearchRepositoryManifest(IRepositoryLocator repository,ISecurityContext security)
		{
			IManifestEntry mentry = null;

			RepositorySessionStatus rss = await repository.GetStatus(security);
			if(rss.Error!=null)
			{
				// A status error stops the search before any certificate or manifest work.
				throw rss.Error.PreserveStackTrace();
			}

			ISecurityContext owner
				= this.CheckRepositoryStatus(repository,rss);

			// The search is bounded by these anchors and by the fixed content type below.
			byte[][] anchors
				= PublicationOperations.GetRepositoryAnchors(repository,rss.StorageKey).ToArray();

			PublicationSearchResult psr
				= await new SearchTask(repository,security)
						.WithContentType("x-application/pub-4504-17-repository")
						.WithAnchors(anchors)
						.Start();

			if(psr.Manifests.Any())
			{
				// One context, holding the repository, its status and the owner resolved above, is
				// shared by every header validation.
				ValidationContext vc = new ValidationContext();
				vc.Repository = repository;
				vc.SessionStatus = rss;
				vc.Owner = owner;

				this.Trace(this.Verbose
					,$"M4515-17: repository manifest resolver found {psr.Manifests.Length} record(s) ..."
					,psr.ToDebugString()
					,Log.GetStackTrace()
				);

				// Headers are tried in the order returned. A null result means the header failed,
				// and the first non-null result ends the loop.
				foreach(PublicationManifestHeader ph in psr.Manifests)
				{
					IManifestEntry iter;
					mentry = (iter = await this.ValidateManifestHeader(vc,ph));
					if(iter!=null)
					{
						break;
					}
				}

				if(mentry==null)
				{
					// This warning is always logged, whereas the empty-result warning below is
					// logged only when verbose.
					this.Warning(true
						,"W4515-18: repository "
							+repository.Location.Quote()
							+" manifest was not found."
					);
				}
			}
			else
			{
				this.Warning(this.Verbose
					,"W4515-19: repository "
						+repository.Location.Quote()
						+" manifest unavailable."
				);
			}

			if(mentry!=null)
			{
				this.Collections.Trust.Register(mentry);
			}

			return mentry;
		}

		/// <summary>
		/// Collects every problem before throwing, so one AggregateException reports a missing
		/// owner and a missing certificate together. The certificate bytes are loaded as the
		/// owner's security context. For a distributed repository the owner is only logged as not
		/// validated; otherwise it must equal the certificate's user name. The context is tagged
		/// with the repository under "original-repository".
		/// </summary>
		private ISecurityContext CheckRepositoryStatus(IRepositoryLocator repository,RepositorySessionStatus rss)
		{
			ISecurityContext result;

			List<Exception> errors = new List<Exception>();

			if(rss.Owner==null)
			{
				errors.Add(new RepositoryConfigurationException("E4509-10: repository owner required."));
			}

			if(rss.Certificate==null)
			{
				errors.Add(new RepositoryConfigurationException("E4509-11: repository certificate required."));
				// result stays null here, but the error list is now non-empty, so the method
				// throws instead of returning it.
				result = null;
			}
			else
			{
				using(MemoryStream c = new MemoryStream(rss.Certificate))
				{
					result = this.Certificates.LoadCertificate(c);
				}

				if(rss.IsDistributed)
				{
					this.Trace(true,LogSeverity.restraint
						,$"R5243-10: repository owner {rss.Owner.Quote()} was NOT validated."
					);
				}
				else if(rss.Owner!=result.UserName)
				{
					errors.Add(new RepositoryConfigurationException("E4509-12: repository owner mismatch, expected "+rss.Owner.Quote()+" found "+result.UserName.Quote()+"."));
				}

				result.SetAttribute("original-repository",repository);
			}

			if(0<errors.Count)
			{
				throw new AggregateException("E4735-17: repository "+repository.Location.Quote()+" status validation failed.",errors);
			}

			return result;
		}
		
		/// <summary>
		/// Returns the cached entry when its manifest passes, otherwise null. The manifest Owner
		/// must be a non-blank name equal to the status owner. For a non-distributed repository it
		/// must also match the certificate user, and at least one signature must be present with
		/// every signature valid. Any exception inside the try, including a failed check, is logged
		/// and yields null.
		/// </summary>
		private async Task<IManifestEntry> ValidateManifestHeader(ValidationContext vc,PublicationManifestHeader ph)
		{
			RepositorySessionStatus rss = vc.SessionStatus;
			IManifestEntry result = null;
			IPublicationManifest manifest = null;
			ISecurityContext ownersc = vc.Owner;

			// This is the same ["~", base32 content key] path that GetSearchEntry builds, so both
			// reach the same cache entry.
			string[] sp
				= new string[]{"~",ph.ContentKey.ToBase32()};

			// This call sits outside the try, so a failure here propagates to the caller instead
			// of rejecting only this header.
			IManifestEntry mentry = await this.Cache.GetEntry(sp);

			try
			{
				Check((manifest=mentry.Manifest)!=null,"E4508-14: manifest unavailable.");

				string owner = this.ValidateQualifiedName(manifest.GetPropertyText("Owner"));
				Check(owner==rss.Owner,"E4508-06: CUBE repository manifest [Owner] mismatch.");

				if(!rss.IsDistributed)
				{
					Check(owner==ownersc.UserName,"E4509-15: CUBE repository certificate mismatch.");

					Check(0<ph.Signatures.Count,"E4509-16: signature required.");

					// Signatures are checked concurrently; ValidateSignature returns false instead
					// of throwing.
					bool[] signaturevalidity
						= await Task.WhenAll(ph.Signatures.Select(s=>this.ValidateSignature(vc,ph,s)));

					Check(signaturevalidity.Any(s=>s),"E4509-17: at least one valid signature required.");
					// Both checks must hold. Results [true,false] pass E4509-17 but fail here.
					Check(!signaturevalidity.Any(s=>!s),"E4509-18: invalid signature was not accepted.");
				}
				else
				{
					this.Trace(true,LogSeverity.restraint
						,"R5243-11: TODO: check repository certificate "+ownersc.UserName.Quote()+"."
						,ph.ToDebugString()
						,ownersc.ToDebugString()
					);
				}

				result = mentry;
			}
			catch(Exception x)
			{
				this.Warning(true
					,"W4509-13: repository manifest search-result validation error: "+x.Message
					,x
					,manifest?.ToDebugString()
				);
			}

			return result;
		}

		private string ValidateQualifiedName(string argument)
		{
			Check(!string.IsNullOrWhiteSpace(argument),"E4509-14: qualified username required.");

			return argument;
		}

		/// <summary>
		/// The signer must be the owner; the repository's publication service then checks the
		/// signature with the lazily built certificate resolver. Any exception, including a failed
		/// owner check, is logged and yields false.
		/// </summary>
		private async Task<bool> ValidateSignature(ValidationContext vc,PublicationManifestHeader ph,PublicationSignature signature)
		{
			bool result = false;
			try
			{
				Check(signature.UserName==vc.Owner.UserName,"E4510-36: owner mismatch.");

				// The service is fetched with the collection's default security context, not the
				// caller's.
				vc.Repository.GetRepositoryService<IPublicationService>(out IPublicationService authors,this.Collections.DefaultSecurity);
				result = await authors.ValidateSignature(signature,this.CertificateResolver);
			}
			catch(Exception x)
			{
				this.Warning(true
					,"W4510-35: repository manifest signature validation error:"
					,x
				);
			}
			return result;
		}

		/// <summary>
		/// Holds the per-search state that every header and signature validation reads.
		/// </summary>
		private class ValidationContext
		{
			public IRepositoryLocator Repository;
			public RepositorySessionStatus SessionStatus;
			public ISecurityContext Owner;
		}
	
	}

	public static class IManifestCacheExtensions
	{ 
		public static Task<IManifestEntry> GetSearchEntry(this IManifestCache cache, byte[] contentkey)
		{
			return cache.GetEntry(new string[]{"~",contentkey.ToBase32()});
		}

		/// <summary>
		/// Contacts are addressed under "@/contacts/" followed by the user name.
		/// </summary>
		public static Task<IManifestEntry> GetContactEntry(this IManifestCache cache, string username)
		{
			return cache.GetEntry(PathBuilder.Parse("@/contacts/"+username));
		}
	}
}
