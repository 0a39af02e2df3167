/*
 * Delivers attachment notifications from one shared notification listener to callbacks that are
 * registered per anchor key. Each key has an Entry in a dictionary keyed by byte array. The first
 * callback for a key sends a subscribe request, and removing the last callback sends an
 * unsubscribe request. The listener is created lazily under an identifier that is random per
 * process; its event handlers are attached when it is created and detached when it is released. If
 * the listener closes while keys are still registered, Reconnect resubscribes every key. If that
 * fails, the client and listener are invalidated and another attempt is scheduled. The _entries
 * lock guards the dictionary, and callbacks run outside it.
 */
using System;
using System.Security;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.Security;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;
using System.Xml.XPath;
using Security.Context;
using Newtonsoft.Json;
using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Security;
using Common;
using DORLERIA.Drivers.CUBE.Abstract;
using DORLERIA.Notifications;
using DORLERIA.Publications;
using DORLERIA.Security;
using DORLERIA.Repositories;

namespace DORLERIA.Drivers.CUBE
{
    public class CubeNotificationDriver : CubeDriverBase, INotificationService, IDisposable
    {
        /// <summary>
        /// Backed by the static _instance, so every driver in the process shares one identifier,
        /// which is generated on first access.
        /// </summary>
        protected string InstanceIdentifier
        {
            get
            {
                return _instance.Value;
            }
        } // InstanceIdentifier

        protected Task<INotificationListener> Listener
        {
            get
            {
                return _listener.Value;
            }
        } // Listener

        protected override bool UseWebSocket
        {
            get
            {
                return true;
            }
        } // UseWebSocket

        public CubeNotificationDriver(RepositoryDriverParameters parameters) : base(parameters)
        {
            // Plain byte[] equality compares references, so the comparer given here decides when
            // two key arrays name the same anchor.
            _entries = new Dictionary<byte[], Entry>(new ByteArrayComparer());

            // Only installs the lazy factory; no listener is created until Listener is first read.
            InvalidateListener();
            Trace(Verbose, "M4555-06: notification driver created.");
        } // CubeNotificationDriver

        protected override bool Verbose
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(CubeNotificationDriver));
            }
        } // Verbose

        public void Dispose()
        {
            if (!_wasdisposed)
            {
                _wasdisposed = true;
                Trace(Verbose, "M4593-22: disposing ...");
                TimerScheduler.Instance.CancelTimeout(this);

                // Only a listener task that has already finished is released and disposed. A
                // listener still being created is left as it is.
                if (_listener.IsValueCreated && _listener.Value.IsCompleted)
                {
                    ReleaseListener(_listener.Value);
                    _listener.Value.Dispose();
                    Trace(Verbose, "M4553-11: notification driver disposed.");
                } // if
            } // if Dispose
        } // Dispose

        private void InvalidateListener()
        {
            // The old listener is released once its task finishes, and the continuation is not
            // awaited. The replacement Lazy is installed at once, so the next read of Listener
            // starts a new creation.
            if (_listener?.IsValueCreated ?? false)
                _ = _listener.Value.ContinueWith(ReleaseListener, TaskScheduler.Default);

            _listener = new Lazy<Task<INotificationListener>>(ValidateListener);
        } // InvalidateListener

        private void ReleaseListener(Task<INotificationListener> task)
        {
            // A faulted or cancelled task, or a null result, has no handlers to detach.
            if (task.Status != TaskStatus.RanToCompletion || task.Result == null)
                return;

            INotificationListener listener = task.Result;
            // The handlers are removed before Dispose, so a Closed event raised while disposing
            // does not reach OnClosed and cannot start a reconnect.
            listener.AnchorAttachment -= new CubeNotificationEventHandler(OnAnchorAttachment);
            listener.Closed -= new EventHandler(OnClosed);
            (listener as IDisposable)?.Dispose();
        } // ReleaseListener

        private static string ValidateInstance()
        {
            // Draws 16 random bytes and returns them Base32-encoded.
            byte[] pool = new byte[16];
            RandomNumberGenerator.Create().GetBytes(pool);

            return pool.ToBase32();
        } // ValidateInstance

        private async Task<INotificationListener> ValidateListener()
        {
            INotificationListener result = await Client.CreateNotificationListener(InstanceIdentifier);

            result.AnchorAttachment += new CubeNotificationEventHandler(OnAnchorAttachment);
            result.Closed += new EventHandler(OnClosed);

            Trace(Verbose, $"M4553-09: using listener [{result}].");
            return result;
        } // ValidateListener

        public async Task RegisterListener(byte[] anchorkey, NotificationEventHandler callback)
        {
            // justcreated is set under the lock, so among concurrent callers for the same key only
            // the one that added the entry sends the subscribe request. The others only add their
            // callback.
            bool justcreated = false;
            lock (_entries)
            {
                if (!_entries.TryGetValue(anchorkey, out Entry entry))
                {
                    entry = new (anchorkey);
                    _entries.Add(anchorkey, entry);
                    justcreated = true;
                } // if

                entry.Callback += callback;
            } // lock

            // Every caller waits for the listener to exist, even when its key was already
            // subscribed.
            await Listener;

            if (justcreated)
            {
                await SubscriptionControl(anchorkey, remove: false);
                Trace(Verbose, $"M4553-10: listener {anchorkey.To20String()} registered.");
            } // if
        } // RegisterListener

        public void UnRegisterListener(byte[] anchorkey, NotificationEventHandler callback)
        {
            bool removekey = false;
            lock (_entries)
            {
                if (_entries.TryGetValue(anchorkey, out Entry entry))
                {
                    entry.Callback -= callback;

                    // HasClients turns false only once the last delegate is removed. Removing a
                    // callback that was never added leaves the entry as it was.
                    if (!entry.HasClients)
                    {
                        _entries.Remove(anchorkey);
                        removekey = true;
                    } // if
                } // if
            } // lock

            if (removekey)
                SubscriptionControl(anchorkey, remove: true);
        } // UnRegisterListener

        private async Task SubscriptionControl(byte[] anchorkey, bool remove)
        {
            // Adding and removing use the same request type, with only one of the two sides filled
            // in.
            var keyset = new StreamKeySet().WithStreamKey(anchorkey);
            var subscriberequest = new SubscribeRequest()
            {
                Add = remove ? null : keyset,
                Remove = remove ? keyset : null
            }; // request

            await Client.Subscribe(subscriberequest);
        } // SubscriptionControl

        private void OnAnchorAttachment(object sender, CubeNotificationEventArgs args)
        {
            Entry entry = null;
            Trace(Verbose, $"M4553-11: listener {args.AnchorKey.To20String()} signalled ...");

            // The lock is held only for the lookup. A notification for a key that has since been
            // unregistered finds no entry and is dropped.
            lock (_entries)
                _entries.TryGetValue(args.AnchorKey, out entry);

            if (entry != null)
                entry.Trigger(this, new NotificationEventArgs("cube:attachment-notify", args.AnchorKey, null));
        } // OnAnchorAttachment 

        private void OnClosed(object sender, EventArgs e)
        {
            bool reconnect;
            lock (_entries)
                reconnect = 0 < _entries.Count;

            if (reconnect)
                if (!_wasdisposed)
                {
                    Warning(Verbose, "M4558-07: listener closed, trigger reconnect ...");
                    Reconnect();
                } // if disposed
                else
                    Warning(Verbose, "M4558-07: listener closed with active subscriptions.");
            else
                Warning(Verbose, "M4558-57: listener closed.");
        } // OnClosed 

        private async void Reconnect()
        {
            // Also runs from the timeout that SetConnectionFailed schedules; Dispose cancels that
            // timeout.
            if (_wasdisposed) return;
            Trace(Verbose, $"M4558-06: listener reconnecting ...");

            try
            {
                StreamKeySet subscribeset;
                // The keys are copied under the lock, and all of them are resubscribed in one
                // request.
                lock (_entries)
                    subscribeset = new StreamKeySet().WithStreamKeys(_entries.Keys);

                var subscribe = new SubscribeRequest()
                {
                    Add = subscribeset
                };

                await Client.Subscribe(subscribe);
                // After an invalidation this read creates a new listener. An exception from
                // Subscribe or from listener creation goes to SetConnectionFailed.
                INotificationListener listener = await Listener;
                Trace(Verbose, $"M4553-10: listener reconnected [{listener}].");
            } // try
            catch (Exception error)
            {
                SetConnectionFailed(error);
            } // catch
        } // Reconnect

        private void SetConnectionFailed(Exception ex)
        {
            if (!_wasdisposed)
            {
                Warning(Verbose, $"W4558-08: notification driver connection error: [{ex.GetType().Name}]:", ex);
                InvalidateClient();
                InvalidateListener();
                // Each failure schedules another Reconnect after 5.0, so retries continue until
                // one succeeds or the driver is disposed.
                TimerScheduler.Instance.SetTimeout(this, 5.0, Reconnect);
            } // if
        } // SetConnectionFailed

        private static readonly Lazy<string> _instance = new (ValidateInstance);
        private readonly Dictionary<byte[], Entry> _entries;
        private Lazy<Task<INotificationListener>> _listener;
        private bool _wasdisposed;

        /// <summary>
        /// One Entry per anchor key. Callback is the multicast delegate of every handler registered
        /// for that key.
        /// </summary>
        private class Entry
        {
            public byte[] AnchorKey { get; }
            public event NotificationEventHandler Callback;
            public bool HasClients { get { return Callback != null; } }
            public Entry(byte[] anchorkey)
            {
                AnchorKey = anchorkey;
            } // Entry

            public void Trigger(INotificationService sender, NotificationEventArgs args)
            {
                // Copying the delegate first means a removal between the null check and the call
                // cannot leave a null to invoke.
                NotificationEventHandler callback = Callback;
                if (callback != null)
                    callback(sender, args);
            } // Trigger
        } // Entry
    } // CubeNotificationDriver
} // DORLERIA.Drivers.CUBE
