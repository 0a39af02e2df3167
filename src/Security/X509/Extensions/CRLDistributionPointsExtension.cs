/*
 * Holds the CRL distribution points extension as a list of DistributionPoint objects, each built
 * from one child of the outer SEQUENCE and turned back into one.
 */
namespace Security.X509.Extensions
{
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using Security.X500;

	using global::Serialization.BER;

	public class CRLDistributionPointsExtension : EncodedExtension
	{
		public CRLDistributionPointsExtension()
		{
		}


		public override ObjectIdentifier ID
		{
			get
			{
				return ObjectIdentifiers.CRLDistributionPointsExtension;
			}
		}


		public IList<DistributionPoint> Points
		{
			get
			{
				return _points;
			}
		}


		#region Implementation
		protected override void ReadNode()
		{
			// Checks that the node is a SEQUENCE before its children are read; the previous list
			// is then replaced, not merged.
			BERExtensions.ValidateTag(this.Node, UniversalTags.SEQUENCE);

			// convert nodes into points

			this._points = new List<DistributionPoint>
			(
				from n in this.Node.Nodes
				select new DistributionPoint(n)
			);
		}


		protected override void WriteNode()
		{
			this.Node = BERNode.CreateSequence
			(
				_points.Select(p => p.ToNode()).ToArray()
			);
		}

		/// <summary>
		/// Starts empty so Points and WriteNode work before any RawData is set; Points hands out
		/// this live list, so callers add points to it directly.
		/// </summary>
		List<DistributionPoint> _points = new List<DistributionPoint>();
		#endregion
	}
}
