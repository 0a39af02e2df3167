using System;
using System.Collections.Generic;
using System.Linq;
using DORLERIA.Publications.Data;
using Common;
using Security.Context;
using Security.P4536.Data;
using Serialization.BER;

namespace DORLERIA.Security.Groups
{
    /// <summary>
    /// provides certificate factory
    /// </summary>
	public class GroupCertificateFactory
	{
		#region Initialization

		/// <summary>
		/// Encoding and body are computed once on first read, so members and signers added
		/// afterwards are not included.
		/// </summary>
		private readonly Lazy<byte[]> _encodedcertificate;
		private readonly Lazy<GroupCertificateData> _certificatedata;
		private readonly Dictionary<string, ISecurityContext> _signers;
		private readonly Dictionary<string, GroupCertificateAssertion> _members;

		/// <summary>
		/// Initializes a new instance of the <see cref="GroupCertificateFactory" /> class.
		/// </summary>
		public GroupCertificateFactory(string groupuri, ICertificateResolver resolver)
		{
			GroupURI = groupuri;

			_encodedcertificate = new Lazy<byte[]>(ValidateEncodedCertificate);
			_certificatedata = new Lazy<GroupCertificateData>(ValidateCertificateData);
			_members = new Dictionary<string, GroupCertificateAssertion>();
			_signers = new Dictionary<string, ISecurityContext>();
		}

		#endregion
		#region Public Interface
		
		/// <summary>
		/// get encoded certificate
		/// </summary>
		public byte[] EncodedCertificate => _encodedcertificate.Value;

		/// <summary>
		/// get certificate body
		/// </summary>
		protected GroupCertificateData CertificateData => _certificatedata.Value;

		/// <summary>
		/// get the group uri
		/// </summary>
		public string GroupURI { get; }

		/// <summary>
		/// get certificate resolver
		/// </summary>
		protected ICertificateResolver Resolver { get; }

		/// <summary>
		/// add a group member
		/// </summary>
		/// <param name="username">user name</param>
		/// <param name="role">sharing role</param>
		/// <returns>this</returns>
		public GroupCertificateFactory WithMember(string username, SharingRole role)
		{
			var assertion = new GroupCertificateAssertion();

			assertion.UserName = username;
			assertion.Role = role.ToString();

			// Dictionary.Add throws on a duplicate user name, so each member appears at most once.
			_members.Add(username, assertion);

			return this;
		}

		/// <summary>
		/// add a signer
		/// </summary>
		/// <param name="signer">security context that authorizes the operation</param>
		/// <returns>this</returns>
		public GroupCertificateFactory WithSigner(ISecurityContext signer)
		{
			// The indexer replaces an earlier signer with the same user name rather than throwing.
			_signers[signer.UserName] = signer;

			return this;
		}

		#endregion
		#region Support Interface

		/// <summary>
		/// validate certificate data
		/// </summary>
		/// <returns>GroupCertificateData</returns>
		private GroupCertificateData ValidateCertificateData()
		{
			// Assertions and signatures are captured in dictionary enumeration order.
			return new GroupCertificateData
			{
				GroupURI = this.GroupURI,
				Assertions = _members.Values.ToList(),
				Signatures = _signers.Select(s => PrepareSignature(s.Value)).ToList()
			};
		}

		/// <summary>
		/// validate encoded certificate
		/// </summary>
		/// <returns>byte[]</returns>
		private byte[] ValidateEncodedCertificate()
		{
			// The serializer resolves signers only from those added through WithSigner; unknown
			// names resolve to null.
			var serializer = new GroupCertificateSerializer(ResolveSigner);

			return serializer.EncodeGMC(CertificateData);
		}

		/// <summary>
		/// prepare signature item
		/// </summary>
		/// <param name="s">signer security context</param>
		/// <returns>signature item</returns>
		private GroupCertificateSignature PrepareSignature(ISecurityContext s)
		{
			return new GroupCertificateSignature()
			{
				Signer = s.GetGroupSignerReference(),
			};
		}

		/// <summary>
		/// resolve signer security context
		/// </summary>
		/// <param name="username">subject user name</param>
		/// <returns>security context</returns>
		private ISecurityContext ResolveSigner(string username)
		{
			// TryGetValue leaves r null when the name is absent.
			_signers.TryGetValue(username, out var r);

			return r;
		}

		/// <summary>
		/// populate body node
		/// </summary>
		/// <returns>BERNode</returns>
		private BERNode PopulateBody()
		{
			return BERNode.CreateSequence(
				BERNode.CreateUTF8String(GroupURI),
				PopulateMembers());
		}

		/// <summary>
		/// populate members node
		/// </summary>
		/// <returns>BERNode</returns>
		private BERNode PopulateMembers()
		{
			return BERNode.CreateSequence(
				_members.Select(m =>
					BERNode.CreateSequence(
						BERNode.CreateUTF8String(m.Key),
						BERNode.CreateUTF8String(m.Value.ToString()))).ToArray());
		}

		/// <summary>
		/// populate signatures node
		/// </summary>
		/// <param name="tbs">body bytes</param>
		/// <returns>BERNode</returns>
		private BERNode PopulateSignatures(byte[] tbs)
		{
			return BERNode.CreateSequence(
				_signers.Select(s =>
					BERNode.CreateSequence(
						BERNode.CreateUTF8String(s.Value.UserName))).ToArray());
		}

		#endregion
	}
}
