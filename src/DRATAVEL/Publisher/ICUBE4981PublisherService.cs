using System;
using DRATAVEL.Network.Abstract;
using Security.Context;
using System.Threading.Tasks;
using Common;
using DRATAVEL.Data;

namespace DRATAVEL.Publisher
{
    /// <summary>
    /// Servce interface for accepting publisher requests
    /// </summary>
    public interface ICUBE4981PublisherService : IDisposable
    {
        /// <summary>
        /// The security context under which the publisher acts.
        /// </summary>
        ISecurityContext PublisherActor { get; set; }
        string RepositoryURI { get; set; }
        string LocalCacheDirectory { get; set; }
        /// <summary>
        /// Turns the diagnostic shell on or off; set it before Initialize.
        /// </summary>
        bool EnableDiagnosticShell { get; set; }
        /// <summary>
        /// Await this before calling Accept; set the properties above first.
        /// </summary>
        Task Initialize();
        /// <summary>
        /// Accepts a publisher request of a master list
        /// </summary>
        /// <param name="context">Describes the communication endpoint of the request source</param>
        /// <param name="request">Publisher request</param>
        /// <returns>Publisher response details</returns>
        Task<PublisherResponse> Accept(object context, PublisherRequest request);
    }
}
