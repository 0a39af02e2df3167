/*
 * Queryable source that can also connect asynchronously to a destination string.
 */
using System.Threading.Tasks;
using Common;

namespace MIF.Abstract
{
    [Common.ObjectFactoryAttribute]
    public interface IMIClient : IMISource
    {
        Task Connect(string destination);
    }
}
