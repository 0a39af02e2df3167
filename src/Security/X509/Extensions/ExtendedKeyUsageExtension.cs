/*
 * Keeps the extended key usage extension as a list of OIDs, read from and written to a SEQUENCE of
 * OBJECT IDENTIFIER values in list order.
 */
namespace Security.X509.Extensions
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Linq.Expressions;

	using global::Serialization.BER;
	using Security.X500;

	public class ExtendedKeyUsageExtension : EncodedExtension
	{
		public ExtendedKeyUsageExtension()
		{
			this._oids = new List<ObjectIdentifier>();
		}


		public override ObjectIdentifier ID
		{
			get
			{
				return ObjectIdentifiers.ExtendedKeyUsageExtension;
			}
		}


		public IEnumerable<ObjectIdentifier> OIDs
		{
			get
			{
				return _oids;
			}
		}


		public void Add(ObjectIdentifier oid)
		{
			// Compares with CompareTo, so an OID already present is not added twice; for example,
			// adding server authentication after AddRange already supplied it leaves one entry.
			if (_oids.Any(o => o.CompareTo(oid) == 0) == false)
			{
				_oids.Add(oid);
			}
		}


		public void AddRange(IEnumerable<ObjectIdentifier> oids)
		{
			// Unlike Add, this appends every item without checking for ones already held.
			_oids.AddRange(oids);
		}


		#region Implementation
		protected override void ReadNode()
		{
			this.Node.ValidateTag(UniversalTags.SEQUENCE);

			// Replaces the whole list with one OID per child of the SEQUENCE.
			_oids = new List<ObjectIdentifier>
			(
				from n in this.Node.Nodes
					select n.GetObjectIdentifier()
			);
		}


		protected override void WriteNode()
		{
			this.Node = BERNode.CreateSequence();

			this.Node.Nodes.AddRange
			(
				from o in this._oids
					select BERNode.CreateObjectIdentifier(o)
			);
		}

		List<ObjectIdentifier> _oids;
		#endregion
	}
}
