/*
 * Internal action that starts asynchronously and yields an integer result.
 */
using System.Threading.Tasks;

namespace Communication.Server.DAV.Abstract
{
    interface IActionAsync
    {
        Task<int> BeginExecute();
    }
}
