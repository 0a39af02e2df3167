namespace Serialization.BER
{
    public static class BERExtensions
    {
        /// <summary>
        /// The tree below the node as indented text, one tag per line with its decoded value.
        /// </summary>
        public static string ToPrettyString(this BERNode node)
        {
            return Utility.BerPrettyPrint(node);
        }

        /// <summary>
        /// Throws BERException unless the node carries the expected tag.
        /// </summary>
        public static void ValidateTag(this BERNode node, Tag expected)
        {
            if (node.Tag != expected)
            {
                throw new BERException($"E2360-08: expected tag {expected}, found {node.Tag}.");
            }
        }
    }
}
