/*
 * Maps the basic constraints extension between a BER SEQUENCE and two nullable properties, where
 * null means the element is absent.
 */
namespace Security.X509.Extensions
{
	using global::Serialization.BER;

	using Security.X500;

	public class BasicConstraintsExtension : EncodedExtension
	{
		public override ObjectIdentifier ID
		{
			get
			{
				return ObjectIdentifiers.BasicConstraintsExtension;
			}
		}


		public bool? IsCA
		{
			get;
			set;
		}


		public int? PathLength
		{
			get;
			set;
		}


		/// <summary>
		/// Children are matched by universal tag, not by position, so a missing BOOLEAN leaves IsCA
		/// null; a repeated tag overwrites the earlier value.
		/// </summary>
		protected override void ReadNode()
		{
			foreach (BERNode child in Node.Nodes)
			{
				if (child.Tag == UniversalTags.BOOLEAN)
				{
					this.IsCA = child.GetBooleanValue();
				}

				if (child.Tag == UniversalTags.INTEGER)
				{
					this.PathLength = child.GetInt32();
				}
			}
		}


		/// <summary>
		/// With neither value set, as when the builder adds a fresh instance, the result is an
		/// empty SEQUENCE.
		/// </summary>
		protected override void WriteNode()
		{
			this.Node = BERNode.CreateSequence();

			if (this.IsCA.HasValue)
			{
				this.Node.Nodes.Add
				(
					BERNode.CreateBoolean(this.IsCA.Value)
				);
			}

			if (this.PathLength.HasValue)
			{
				// The cast through uint hands CreateUnsignedInteger a non-negative number.
				this.Node.Nodes.Add
				(
					BERNode.CreateUnsignedInteger((ulong)(uint)this.PathLength.Value)
				);
			}
		}
	}
}
