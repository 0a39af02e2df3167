using System.Web;
using Common.Tasks;

namespace Communication.Server.HTTP.Abstract
{
    /// <summary>
    /// No access modifier, so the interface is internal to its assembly.
    /// </summary>
    interface IHttpContextToResponse
    {
        void InitiateSending();
    }
}
