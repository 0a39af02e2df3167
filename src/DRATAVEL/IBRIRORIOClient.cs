/*
 * Asynchronous, disposable client for a repository service: Put stores a stream and returns a byte
 * key, Get and Head read or probe by key, and the other calls each wrap one request and response
 * type. Location, Credential and UseWebSocket are settable connection settings, and the client
 * also creates notification listeners for a named instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Security;


namespace DRATAVEL
{
    /// <summary>
    /// Client interface to a repository service
    /// </summary>
    public interface IBRIRORIOClient : IDisposable
    {
        IAccessTokenFactory TokenFactory { get; }
        string Location { get; set; }
        object Credential { get; set; }
        bool UseWebSocket { get; set; }

        Task<AttachResponse> Attach(byte[] anchorkey, params AttachParameters[] parameters);
        Task<Stream> Get(byte[] streamkey, object parameter = null);
        Task<bool> Head(byte[] streamkey, object parameter = null);
        /// <summary>
        /// Head has three forms: one key giving a bool, a sequence of keys giving a sequence of
        /// keys, and a StreamKeySet in and out.
        /// </summary>
        Task<IEnumerable<byte[]>> Head(IEnumerable<byte[]> keys);
        Task<StreamKeySet> Head(StreamKeySet argument);
        Task<ManifestResponse> Manifest(ManifestRequest request);
        Task<QueryResponse> Query(QueryRequest request);
        Task<byte[]> Put(Stream source, PutParameters parameter = null);
        Task<RetentionResponse> Retain(RetentionRequest request);
        Task<StatusResponse> Status(StatusRequest request = null);
        Task<SubscribeResponse> Subscribe(SubscribeRequest request = null);
        Task<PullResult> Pull(PullParameters parameters);
        Task<PushResult> Push(PushRequest request);
        Task<ControlResponse> Control(ControlRequest request);
        Task<INotificationListener> CreateNotificationListener(string instance);
    }
}
