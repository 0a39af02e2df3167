using Common;
using Security.Context;
using Security.P4536;
using Security.P4536.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Manifest;
using DORLERIA.Publications.Data;
using DORLERIA.Security.Collections;
using DORLERIA.Validation;

namespace DORLERIA.Security.Groups
{
    /// <summary>
    /// Tracks one group member, either from published manifest headers, from the sharing
    /// participant list, or both after Merge, and decides the certificate action from which sources
    /// are present.
    /// </summary>
    public class GroupCertificateEntry
    {
		#region Initialization

		private Lazy<GroupCertificateAction> _action;                          // the action to be taken
		private Dictionary<DateTime, PublicationManifestHeader> _headers;      // headings by time
		private readonly Lazy<GroupCertificateFactory> _certfactory;           // certificate factory
		private Lazy<PublicationManifestHeader> _lastheader;                   // last attachment header
		private Lazy<Task<ISecurityContext>> _security;                        // security context workspace
		private Lazy<bool> _isbuiltingroup;                                    // is built-in group

		/// <summary>
		/// Initializes a new instance of the <see cref="GroupCertificateEntry"/> class.
		/// </summary>
		/// <param name="mapper">associated security map</param>
		private GroupCertificateEntry(GroupSecurityMapper mapper)
		{
			// Every lazy value below reads Mapper, so it must be set before any of them is
			// created.
			Mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));

			_headers = new Dictionary<DateTime, PublicationManifestHeader>();
			
			// Factory and built-in flag are created once and never reset, so later Merge role
			// changes do not reach an already-built factory.
			_certfactory = new Lazy<GroupCertificateFactory>(ValidateCertificateFactory);
			_isbuiltingroup = new Lazy<bool>(ValidateIsBuiltInGroup);
			
			// Action, header and security are rebuilt as new Lazy instances whenever their inputs
			// change.
			InvalidateAction();
			InvalidateHeader();
			InvalidateSecurity();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="GroupCertificateEntry" /> class.
		/// </summary>
		/// <param name="mapper">The mapper.</param>
		/// <param name="header">Publication Header</param>
		public GroupCertificateEntry(GroupSecurityMapper mapper, PublicationManifestHeader header)
			: this(mapper)
		{
			// The header goes in first so Header is non-null for the lines that follow.
			AddHeader(header);

			// The property is assigned inside the condition and checked there; an invalid content
			// index throws before the publication time is read.
			if (!UserNameValidator.IsValidUserName(UserName = header.ContentIndex))
			{
				throw new ArgumentException("E4535-11: GSM found invalid attachment index.");
			}

			UserName = Header.ContentIndex;
			PublicationTime = Header.PublicationTime;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="GroupCertificateEntry" /> class.
		/// </summary>
		/// <param name="mapper">The mapper.</param>
		/// <param name="sp">sharing participant</param>
		public GroupCertificateEntry(GroupSecurityMapper mapper, SharingParticipant sp)
			: this(mapper)
		{
			// A null participant throws here, so InGroup is always true for entries built this
			// way.
			Participant = sp ?? throw new ArgumentNullException(nameof(sp));

			UserName = sp.UserName;
			Role = sp.Role;
		}

		#endregion
		#region Warning Support

#pragma warning disable CA1822 // Member does not access instance data and can be marked as static

		/// <summary>
		/// get flag indicating warnings are shown
		/// </summary>
		bool ShowWarnings => false;

		/// <summary>
		/// trace information
		/// </summary>
		/// <param name="condition">trigger condition</param>
		/// <param name="severity">log severity</param>
		/// <param name="message">body message</param>
		/// <param name="data">optional data</param>
		[Conditional("DEBUG")]
		void Trace(bool condition, LogSeverity severity, string message, params object[] data)
		{
			// Only runs in DEBUG builds because of the Conditional attribute; release call sites
			// are removed.
			if (condition)
			{
				Log.Create(severity)
					.WithHeader("[{0,-30}] {1}", this, message)
						.WithData(data)
							.Submit();
			}
		}

		/// <summary>
		/// display warning message
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="data">The data.</param>
		[Conditional("DEBUG")]
		void Warning(string message, params object[] data)
		{
		}

#pragma warning restore CA1822 // Member does not access instance data and can be marked as static

		#endregion
		#region Public Interface

		/// <summary>
		/// get entry action
		/// </summary>
		internal GroupCertificateAction Action => _action.Value;

		/// <summary>
		/// get certificate factory (as impl)
		/// </summary>
		internal GroupCertificateFactory CertificateFactory => _certfactory.Value;

		/// <summary>
		/// get embedded certificate
		/// </summary>
		internal byte[] EncodedCertificate => CertificateFactory.EncodedCertificate;

		/// <summary>
		/// get is-in-repository flag
		/// </summary>
		public bool InRepository => Header != null;

		/// <summary>
		/// get is-in-group flag
		/// </summary>
		public bool InGroup => Participant != null;

		/// <summary>
		/// get is built-in group flag
		/// </summary>
		public bool IsBuiltInGroup => _isbuiltingroup.Value;

		/// <summary>
		/// get is group flag
		/// </summary>
		public bool IsGroup => IsBuiltInGroup;

		/// <summary>
		/// get last version of attachment header
		/// </summary>
		public PublicationManifestHeader Header => _lastheader.Value;

		/// <summary>
		/// get all publication attachment headers
		/// </summary>
		public IEnumerable<PublicationManifestHeader> AllHeaders => _headers.Values;

		/// <summary>
		/// get backlink to mapper
		/// </summary>
		public GroupSecurityMapper Mapper { get; }

		/// <summary>
		/// get sharing participant
		/// </summary>
		public SharingParticipant Participant { get; private set; }

		/// <summary>
		/// get publication time
		/// </summary>
		public DateTime PublicationTime { get; }

		/// <summary>
		/// get security context
		/// </summary>
		public Task<ISecurityContext> Security => _security.Value;
		
		/// <summary>
		/// get sharing role
		/// </summary>
		public SharingRole Role { get; private set; }

		/// <summary>
		/// get user-name
		/// </summary>
		public string UserName { get; }

		#endregion
		#region Support Interface

		/// <summary>
		/// invalidate certificate action
		/// </summary>
		private void InvalidateAction()
		{
			// Replacing the Lazy forces ValidateAction to run again on the next read of Action.
			_action = new Lazy<GroupCertificateAction>(ValidateAction);
		}

		/// <summary>
		/// invalidate header
		/// </summary>
		private void InvalidateHeader()
		{
			_lastheader = new Lazy<PublicationManifestHeader>(ValidateHeader);
		}

		/// <summary>
		/// invalidate security workspace
		/// </summary>
		private void InvalidateSecurity()
		{
			_security = new Lazy<Task<ISecurityContext>>(ValidateSecurity);
		}

		/// <summary>
		/// validate security workspace
		/// </summary>
		/// <returns>security context</returns>
		private async Task<ISecurityContext> ValidateSecurity()
		{
			// Built-in groups have no per-user security context, so reading Security for one
			// faults the task.
			if (IsBuiltInGroup)
			{
				throw new NotSupportedException("E4963-05: built-in group context unavailable.");
			}

			// return associated security context
			return await Mapper.GetSecurity(UserName, false);
		}

		/// <summary>
		/// validate header
		/// </summary>
		/// <returns>PublicationManifestHeader.</returns>
		private PublicationManifestHeader ValidateHeader()
		{
			// Returns the entry with the latest publication time; an empty dictionary yields null.
			return _headers.OrderBy(kv => kv.Key).LastOrDefault().Value;
		}

		/// <summary>
		/// validate action
		/// </summary>
		/// <returns>GroupCertificateAction</returns>
		private GroupCertificateAction ValidateAction()
		{
			// In group but not published means Publish; published but no longer in group means
			// Conceal; both or neither means Unchanged.
			GroupCertificateAction action;

			if (InGroup && !InRepository)
				action = GroupCertificateAction.Publish;

			else if (!InGroup && InRepository)
				action = GroupCertificateAction.Conceal;

			else action = GroupCertificateAction.Unchanged;

			return action;
		}

		/// <summary>
		/// validate is built in group
		/// </summary>
		/// <returns>flag</returns>
		private bool ValidateIsBuiltInGroup()
		{
			return UserNameValidator.IsBuiltInGroupName(UserName);
		}

		/// <summary>
		/// validate certificate factory
		/// </summary>
		/// <returns>GroupCertificateFactory</returns>
		private GroupCertificateFactory ValidateCertificateFactory()
		{
			// The member and signer are read at first use, so Role must already be final when
			// CertificateFactory is first read.
			var r = new GroupCertificateFactory(Mapper.CollectionURI, Mapper.Resolver);

			r.WithMember(UserName, Role);
			r.WithSigner(Mapper.Actor);

			return r;
		}

		/// <summary>
		/// merge another entry into this 
		/// </summary>
		/// <param name="certificate">certificate</param>
		public void Merge(GroupCertificateEntry certificate)
		{
			// A null header in the other entry is ignored by AddHeader.
			AddHeader(certificate.Header);

			// Participant and role are taken only when the other entry comes from the group;
			// otherwise this entry keeps its own.
			if (certificate.InGroup)
			{
				Participant = certificate.Participant;
				Role = certificate.Role;
			}

			// Header and participant may have changed, so the cached action is rebuilt.
			InvalidateAction();
		}

		/// <summary>
		/// get status
		/// </summary>
		/// <returns>member status</returns>
		public async Task<IGroupMemberStatus> GetStatus()
		{
			// read cryptogram
			var cryptogrambytes = default(byte[]);
			// Each value stays null unless its read succeeds, and the status carries whatever was
			// found.
			var cpk = default(ICollectionProtectionKey);
			var security = default(ISecurityContext);
			var gmc = default(GroupCertificateData);
			var cencoded = default(byte[]);
			// Stays Unavailable unless both the key and the certificate are read.
			var disposition = GroupMemberDisposition.Unavailable;

			// get the manifest entry
			var latest = Header;

			// A member with no published header reports Unavailable with no security context.
			if (latest != null)
			{

				// resolve the security context
				security = IsBuiltInGroup ? null : await Security;

				// read the attachment
				var mentry = await Mapper.ManifestCache.GetSearchEntry(latest.ContentKey);

				if (mentry is not null)
				{
					// read certificate
					try
					{
						// try to read the bound cryptogram
						if (security != null)
						{
							// A bound cryptogram is read only when a security context exists,
							// since decoding it needs that context's certificate.
							cryptogrambytes = await mentry.ReadFileContent("cryptogram.bin");
						}

						if (cryptogrambytes is not null)
						{
							// When the bound cryptogram is absent, the loose cpk.bin is tried
							// instead.
							cpk = CPK_4536.Decode(cryptogrambytes, security.GetX509Certificate2(false));
						}
						else
						{
							// try to read the un-bound cryptogram
							var cpkbytes = await mentry.ReadFileContent("cpk.bin");
							if (cpkbytes is not null)
							{
								// Any failure reading or decoding the key is swallowed, leaving
								// cpk null and the status Unavailable.
								cpk = CollectionProtectionKey.Load(cpkbytes);
							}
						}
					}
					catch (Exception)
					{
						// eat it for now
					}

					// try to read the certificate
					var certbytes = await mentry.ReadFileContent("certificate.bin");
					if (certbytes is not null)
					{
						cencoded = certbytes;
						// Decoding resolves signers through the mapper, not through this entry's
						// factory.
						gmc = new GroupCertificateSerializer(Mapper.ResolveSigner).DecodeGMC(certbytes);
					}


					if (cpk != null && gmc != null)
					{
						disposition = GroupMemberDisposition.Present;
					}
				}
			}

			return new GroupMemberStatus(disposition, security, cencoded, cpk, gmc);
		}

		#endregion
		#region Private Interface

		/// <summary>
		/// add header
		/// </summary>
		/// <param name="header">header</param>
		private void AddHeader(PublicationManifestHeader header)
		{
			// A null header is ignored so callers may pass a missing header freely.
			if (header == null) return;

			var time = header.PublicationTime;

			// The first header for a publication time wins; a later one with the same time is
			// dropped.
			if (!_headers.ContainsKey(time))
			{
				_headers[time] = header;
				// Only a newly added header resets the cached last header.
				InvalidateHeader();
			}
		}
		
		#endregion
    }
}
