/*
 * Web request dispatcher that extends the repository dispatcher with database connections,
 * configuration, a job manager, the server, a local stream repository, notifications, a publisher
 * and a supervisor ticket. Requests follow the Begin/End asynchronous pattern: the IAsyncResult
 * from BeginRequest is what EndRequest takes. GetDatabaseAccessor accepts an optional ticket, null
 * by default, and servers join through RegisterServer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using DORLERIA.Streams.Abstract;
using DRATAVEL.Jobs;
using DRATAVEL.Publisher;
using DRATAVEL.Security;


namespace DRATAVEL.Network.Abstract
{
    /// <summary>
    /// Dispatcher of web service requests
    /// </summary>
    public interface IWebDispatcher : ICubeRepositoryDispatcher
    {
        Func<IDbConnection> ConnectionFactory { get; }
        DRATAVELWebConfiguration Configuration { get; }
        CUBE4453JobManager JobManager { get; }
        DRATAVELWebServer Server { get; }
        ILocalStreamRepository LSR { get; }
        INotificationManager Notifications { get; }
        ICUBE4981PublisherService Publisher { get; }
        IAuthorizationTicket SupervisorTicket { get; }

        IAsyncResult BeginRequest(WebCallContext cc);
        bool CheckClientCertificate(X509Certificate2 cert);
        IDbConnection GetConnection();
        IDRATAVELDA GetDatabaseAccessor(IAuthorizationTicket ticket = null);
        void EndRequest(IAsyncResult result);
        void Initialize();
        void RegisterServer(ICubeRepositoryServer server);
        void Schedule(WebTask webtask);
        void SetSupervisorAccess(IEnumerable<string> names);
    }
}
