/*
 * Base for extensions kept as a BER node: reading RawData first rebuilds Node from the properties
 * through WriteNode and then encodes it, while setting RawData parses the bytes into Node before
 * ReadNode runs, so ReadNode always sees the new node.
 */
namespace Security.X509.Extensions
{
	using global::Serialization.BER;
	using Security.X500;

	using Common;

	public abstract class EncodedExtension : ExtensionBase
	{
		protected EncodedExtension()
		{
		}


		public BERNode Node
		{
			get;
			protected set;
		}


		public override byte[] RawData
		{
			get
			{
				this.WriteNode();
				return this.Node.GetOuterBytes();
			}

			set
			{
				this.Node = BERNode.Parse(value);
				this.ReadNode();
			}
		}


		protected abstract void WriteNode();


		/// <summary>
		/// Does nothing by default, so a subclass that does not override it only keeps the parsed
		/// Node.
		/// </summary>
		protected virtual void ReadNode()
		{
		}
	}
}
