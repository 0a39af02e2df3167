/*
 * Base for content readers that pair boundary scanning with a transfer-encoding transform. A null
 * transform becomes an identity transform, so Transform is never null.
 */
using Serialization.MIME.Transforms;

namespace Serialization.MIME.Parsers
{
    internal abstract class ContentReader : BoundaryParser
    {
        public readonly IMimeTransferEncodingTransform Transform;
        protected ContentReader(IMimeTransferEncodingTransform transform)
        {
            this.Transform = transform ?? new IdentityTransform();
        }
    }
}
