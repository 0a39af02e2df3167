/*
 * Answers a query asynchronously with a result.
 */
using System.Threading.Tasks;

namespace MIF
{
    public interface IMISource
    {
        Task<MIF.MIResult> Query(MIF.MIQuery query);
    }
}
