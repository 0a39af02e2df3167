/*
 * Queryable source with an asynchronous Populate step.
 */
using System.Threading.Tasks;

namespace MIF
{
    public interface IMIEnumerator : IMISource
    {
        Task Populate();
    }
}
