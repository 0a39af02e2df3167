/*
 * Derives an order-independent identifier for a set of addresses. It sorts their byte forms,
 * concatenates them and hashes the result with SHA-256.
 */
using BRIVOTEC.Network;
using Common;

namespace BRIVOTEC.Contingent
{
    public static class ContingentComputations
    {

        public static byte[] ComputeNodeSetIdentifier(
            IEnumerable<NetworkAddress> addresses)
        {
            // Sorting makes the sets {A, B} and {B, A} produce the same hash.
            addresses = addresses
                .OrderBy(a => a.BAddress, ByteArrayComparer.Instance);

            using (var buffer = new MemoryStream())
            {
                foreach (var address in addresses)
                {
                    buffer.Write(address.BAddress);
                }
                return buffer.ToArray().ToSHA256();
            }
        }
    }
}
