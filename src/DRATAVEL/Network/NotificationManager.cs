/*
 * Batches notifications about anchor keys and delivers them on a recurring timer tick to receivers
 * registered per user. Receivers are kept by user name and instance. SendNotification collects
 * each recipient's current receivers into a pending entry per anchor key. ProcessTick, run from a
 * queued TickEvent, takes all pending entries, forwards each key to its receivers outside the
 * lock, and schedules the next tick. All shared maps are guarded by SyncRoot.
 */
using Common;
using Common.Stateful;
using DRATAVEL.Data;
using DRATAVEL.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRATAVEL.Network
{
    internal sealed class NotificationManager : StatefulObject, INotificationManager
    {
        // state
        readonly Dictionary<string, UserEntry> _notificationreceivers;
        /// <summary>
        /// Keyed by anchor key bytes through ByteArrayComparer. It is emptied on each tick, so it
        /// holds only notifications not yet forwarded.
        /// </summary>
        readonly Dictionary<byte[], AnchorEntry> _pendinganchors;
        int _id;
        TimerScheduler Timers { get; }
        readonly object SyncRoot = new object();

        public NotificationManager() : base()
        {
            _id = ObjectNumberFactory.GetNextID();
            _notificationreceivers = new Dictionary<string, UserEntry>();
            _pendinganchors = new Dictionary<byte[], AnchorEntry>(new ByteArrayComparer());
            Timers = new TimerScheduler();
            // Registers the tick handler and starts the tick cycle; each tick then schedules the
            // next one.
            AddHandler<TickEvent>(ProcessTick);
            ScheduleTick();
        }

        bool Verbose => ClassTrace.IsTraceEnabled(typeof(DRATAVELNotificationManagerTraceFlag));
        protected override bool ShowEvents => Verbose;

        #region -- StatefulObject --

        public override string ToString() => GetType().Name + "(" + _id + ")";

        protected override void Dispose(bool disposing)
        {
            // Clears both maps under the lock, so pending notifications not yet forwarded are
            // dropped.
            lock (SyncRoot)
            {
                _notificationreceivers.Clear();
                _pendinganchors.Clear();
            }
            Timers.Dispose();
            base.Dispose(disposing);
        }

        #endregion

        void INotificationManager.RegisterReceiver(INotificationReceiver receiver)
        {
            lock (SyncRoot)
            {
                var username = receiver.UserName;
                // A receiver for an existing user and instance replaces the previous one.
                GetEntry(username, true).Receivers[receiver.Instance] = receiver;
                Trace(Verbose, $"M4552-11: CUBE notification receiver registered.");
            }
        }

        INotificationReceiver INotificationManager.AcquireReceiver(string username, string instance, Func<INotificationReceiver> factory)
        {
            UserEntry entry;
            INotificationReceiver result;

            lock (SyncRoot)
            {
                entry = GetEntry(username, true);

                // The factory runs while SyncRoot is held, and only when no receiver exists for
                // that user and instance. Concurrent callers with the same pair therefore get one
                // shared receiver.
                if (!entry.Receivers.TryGetValue(instance, out result))
                {
                    result = factory();
                    entry.Receivers.Add(instance, result);
                    Trace(Verbose, $"M5239-03: CUBE notification receiver [{result}] acquired.");
                }
            }

            return result;
        }

        void INotificationManager.CloseReceiver(INotificationReceiver receiver)
        {
            lock (SyncRoot)
            {
                var entry = GetEntry(receiver.UserName, false);
                if (entry != null)
                {
                    INotificationReceiver current;
                    // Removes the entry only when the stored receiver is this same object, so
                    // closing an older receiver leaves a newer one under the same instance in
                    // place. The user entry itself is kept.
                    if (entry.Receivers.TryGetValue(receiver.Instance, out current)
                        && object.ReferenceEquals(current, receiver)
                        && entry.Receivers.Remove(receiver.Instance))
                    {
                        Trace(Verbose, $"M4552-11: CUBE notification receiver removed.");
                    }
                }
            }
        }

        void INotificationManager.SendNotification(NotificationIndication indication)
        {
            lock (SyncRoot)
            {
                // An anchor entry is created even when no recipient has a receiver, and the tick
                // then forwards nothing for it.
                AnchorEntry entry = GetAnchorEntry(indication.AnchorKey);

                foreach (var recipient in indication.Recipients)
                {
                    UserEntry u = GetEntry(recipient.UserName, false);
                    
                    // Receivers are captured now, so one closed before the tick is still called
                    // and one registered later is not. The set drops repeats, so two sends of one
                    // key before a tick give each receiver a single forward.
                    if (u != null) entry.Add(u.Receivers.Values);
                }
            }
        }

        #region -- Processing --

        void ProcessTick(TickEvent e) 
        {
            AnchorEntry[] anchors;

            lock (SyncRoot) 
            {
                // Taking and clearing the entries under the lock lets new notifications queue for
                // the next tick while these are forwarded without holding it.
                anchors = _pendinganchors.Values.ToArray();
                _pendinganchors.Clear();
            }

            foreach (var anchor in anchors) {
                foreach (var receiver in anchor.Receivers) {
                    Trace(Verbose, $"M4552-12: forward notification { anchor.AnchorKey.To20String()} to { receiver.UserName.Quote() } ...");

                    // A failing receiver is logged and skipped, and the remaining receivers and
                    // the reschedule below still run.
                    try { receiver.ForwardNotification(anchor.AnchorKey); }
                    catch(Exception x) {
                        Warning(true, $"W4923-07: CUBE notification receiver error:", x);
                    }
                }
            }

            // The next tick is scheduled only after forwarding finishes, so a new tick is not
            // queued while this one runs.
            ScheduleTick();
        }

        AnchorEntry GetAnchorEntry(byte[] anchorkey)
        {
            AnchorEntry result;

            lock (SyncRoot) {
                if (!_pendinganchors.TryGetValue(anchorkey, out result)) {
                    result = new AnchorEntry(anchorkey);
                    _pendinganchors.Add(anchorkey, result);
                }
            }

            return result;
        }

        UserEntry GetEntry(string key, bool createif = true)
        {
            UserEntry result;

            lock (SyncRoot) {
                // & rather than && makes TryGetValue run in every case. When the user is missing
                // and createif is false, result keeps the null set by TryGetValue and is returned.
                if (!_notificationreceivers.TryGetValue(key, out result) & createif) {
                    result = new UserEntry(key);
                    _notificationreceivers.Add(key, result);
                }
            }

            return result;
        }

        #endregion

        #region -- Timer --

        void ScheduleTick()
        {
            // The timer callback only queues an event, so the forwarding work runs through the
            // object's event handling rather than on the timer callback.
            Timers.SetTimeout("tick", 1.0, () => QueueEvent(new TickEvent()));
        }

        #endregion

        #region -- Types --

        class TickEvent : EventBase
        {

        }

        class AnchorEntry
        {
            public byte[] AnchorKey { get; }
            public HashSet<INotificationReceiver> Receivers { get; }

            public AnchorEntry(byte[] anchorKey)
            {
                AnchorKey = anchorKey;
                Receivers = new HashSet<INotificationReceiver>();
            }

            public void Add(IEnumerable<INotificationReceiver> receivers)
            {
                foreach (var receiver in receivers)
                    Receivers.Add(receiver);
            }
        }

        class UserEntry
        {
            public string UserName { get; }
            public Dictionary<string, INotificationReceiver> Receivers { get; }

            public UserEntry(string username)
            {
                UserName = username;
                Receivers = new Dictionary<string, INotificationReceiver>();
            }
        }

        #endregion

    }
}
