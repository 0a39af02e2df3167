/*
 * Declares the contracts around repositories. They cover distributed locks, access context and
 * connectivity checks, finding and monitoring repositories, stored preferences, reading and
 * writing streams, retention control, and stream storage addressed by byte-array keys. A lock is
 * first opened as a handle and then acquired, and the handle is disposable. The stream stores take
 * byte-array keys or digests, and Put returns a byte array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DORLERIA.Repositories
{
    /// <summary>
    /// A handle comes from OpenHandle and is then acquired by awaiting Acquire, whose timeout
    /// defaults to null. Because the handle is IDisposable, callers can scope it with a using
    /// block.
    /// </summary>
    public interface IDistributedLockHandle : IDisposable
    {
        Task Acquire(TimeSpan? timeout = null);
    }

    public interface IDistributedLockingService
    {
        /// <summary>
        /// The anchor key is a byte array, and the exclusive flag states whether the handle asks
        /// for exclusive use.
        /// </summary>
        IDistributedLockHandle OpenHandle(byte[] anchorkey, bool exclusive);
    }

    public interface IRepositoryAccessContext
    {
        global::Security.Context.ISecurityContext Security { get; }
    }

    public interface IRepositoryConnectivity
    {
        void CheckConnectivity();
    }

    /// <summary>
    /// WithLocations returns an IRepositoryFinder, so location lists can be chained before Resolve.
    /// Resolve maps one string argument to a string array.
    /// </summary>
    [Common.ObjectFactory]
    public interface IRepositoryFinder
    {
        string[] Resolve(string argument);
        IRepositoryFinder WithLocations(IEnumerable<string> locations);
    }

    /// <summary>
    /// Two Enlist overloads accept either one locator or a sequence of them.
    /// </summary>
    public interface IRepositoryMonitor
    {
        IRepositoryPreferences Preferences { get; }

        void Enlist(IRepositoryLocator repository);
        void Enlist(IEnumerable<IRepositoryLocator> arguments);
        /// <summary>
        /// The security context defaults to null and nocache defaults to false, so a caller can ask
        /// for a status with only a repository.
        /// </summary>
        Task<DORLERIA.Repositories.Data.RepositoryMonitorStatus> GetMonitorStatus(IRepositoryLocator repository, global::Security.Context.ISecurityContext security = null, bool nocache = false);
        Task<DORLERIA.Repositories.Data.RepositoryMonitorStatus[]> ReadMonitors(DORLERIA.Repositories.Data.RepositoryMonitorQueryParameters p = null);
        void Expire(IRepositoryLocator repository, global::Security.Context.ISecurityContext security = null);
        void Connect(IRepositoryLocator repository, global::Security.Context.ISecurityContext security);
        void Disconnect(IRepositoryLocator repository, global::Security.Context.ISecurityContext security);
    }

    /// <summary>
    /// GetSettings has two overloads: one takes an optional query and returns an array, and the
    /// other returns the settings for a single repository.
    /// </summary>
    public interface IRepositoryPreferences
    {
        Task<DORLERIA.Repositories.Data.RepositorySettings[]> GetSettings(DORLERIA.Repositories.Data.RepositoryQuery query = null);
        Task<DORLERIA.Repositories.Data.RepositorySettings> GetSettings(IRepositoryLocator repository);
        Task<IRepositoryLocator[]> GetSearchRepositories();
        Task Save();
        Task SetSearchPriority(IRepositoryLocator repository, int priority);
        Task WriteSettings(IRepositoryLocator repository, string settingkey, object value);
        Task Update(object argument);
    }

    public interface IRepositoryReader
    {
        /// <summary>
        /// Both Read forms take the buffer, offset and count arguments familiar from Stream.Read,
        /// plus a segment map and a long position. The synchronous form returns an int, while the
        /// async form returns a RepositoryReadResult.
        /// </summary>
        int Read(DORLERIA.Streams.StreamSegmentMap map, long position, byte[] buffer, int offset, int count);
        Task<DORLERIA.Streams.IO.RepositoryReadResult> ReadAsync(DORLERIA.Streams.StreamSegmentMap map, long position, byte[] buffer, int offset, int count);
    }

    public interface IRepositoryStatusInquiry
    {
        Task<DORLERIA.Repositories.Data.RepositorySessionStatus> GetStatus(IEnumerable<string> actions = null);
    }

    public interface IRepositoryWriter
    {
        /// <summary>
        /// Write and WriteAsync both take an IStreamLocator and return one.
        /// </summary>
        IStreamLocator Write(IStreamLocator locator);
        Task<IStreamLocator> WriteAsync(IStreamLocator locator);
    }

    public interface IRetentionControl
    {
        Task<DORLERIA.Repositories.Data.RetentionPolicyInfo> GetPolicyInfo(string storagegroup);
        Task<DORLERIA.Repositories.Data.RetentionStreamCollection> GetStreamInfos(string storagegroup);
        /// <summary>
        /// Unretain works on a storage group and a sequence of byte-array keys; the two Get methods
        /// above return information for a whole storage group.
        /// </summary>
        Task Unretain(string storagegroup, IEnumerable<byte[]> keys);
    }

    public interface IStreamRepositoryAsync
    {
        Task<Stream> Get(byte[] streamkey, object parameters = null);
        /// <summary>
        /// Head takes a batch of byte-array stream keys and returns a sequence of byte arrays.
        /// </summary>
        Task<IEnumerable<byte[]>> Head(IEnumerable<byte[]> streamkeys);
        Task<byte[]> Put(Stream source, object parameters = null);
    }

    /// <summary>
    /// Extends IStreamRepository with an enumeration of stream digests; IStreamRepositoryStreamInfo
    /// below returns the length for one such digest.
    /// </summary>
    public interface IStreamRepositoryEnumerable : IStreamRepository, IRepository
    {
        IEnumerable<byte[]> GetStreamDigests();
    }

    public interface IStreamRepositoryStreamInfo
    {
        long GetStreamLength(byte[] digest);
    }
}
