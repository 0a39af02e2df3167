/*
 * Runs one distributed lock attempt on an anchor as an event-driven state machine: async work
 * reports back by queuing an event, and the handler for that event checks the current state and
 * moves to the next one. Acquire attaches a lock entry carrying a random token, using index X for
 * exclusive locks and S for shared ones. It then asks DistributedLockQuery whether the lock is
 * held, retrying after a 3-second timer or an anchor notification. Dispose queues a release that
 * detaches the entry and ends in Final, where the timer, listener and parent registration are
 * removed.
 */
using DORLERIA.Notifications;
using DORLERIA.Publications;
using DORLERIA.Repositories;
using DRATAVEL;
using DRATAVEL.Data;
using Common;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DORLERIA.Drivers.CUBE.Locking
{
    // we may block until a scope is available for exclusive access
    // we may block until all scopes can be read
    // our own token confirms whether we are door-keeper  
    // when the door-keeper changes, we advance to the next step        
    internal class DistributedLockRequest : StatefulObject, DORLERIA.Repositories.IDistributedLockHandle, IDisposable
    {
        /// <summary>
        /// Per-instance number taken from the shared _seed, shown in ToString as e.g. "CUBEDLM(5)".
        /// </summary>
        private int _id;
        private static int _seed;
        public byte[] AnchorKey { get; }
        public IBRIRORIOClient Client => Parent.Client;
        public bool Exclusive { get; }
        protected CubeLockingDriver Parent { get; }
        public global::Security.Context.ISecurityContext Security => Parent.Security;
        public string Scope { get; }
        /// <summary>
        /// 32 random bytes from CreateToken, sent as the content key of the lock attachment;
        /// TokenKey is its base32 text.
        /// </summary>
        public byte[] Token { get; }
        internal string TokenKey { get; }
        /// <summary>
        /// The pending Acquire event, set only while an acquire waits; CompleteTrigger clears it so
        /// it is completed once.
        /// </summary>
        private AcquireEvent? Trigger { get; set; }
        /// <summary>
        /// Set by Dispose; decides whether a finished detach stops at Released or goes on to
        /// Disposing and Final.
        /// </summary>
        private bool WasDisposed { get; set; }
        /// <summary>
        /// Set on the first entry to Waiting so the notification listener is installed once, and
        /// checked before unregistering.
        /// </summary>
        private bool WasSubscribed { get; set; }
        public string LockContentType => "x-cube/P4609-39-GARRIVAN";
        /// <summary>
        /// Seconds until a lock attachment expires, counted from when BuildAttachmentParameters
        /// runs.
        /// </summary>
        public double MaximumLockLifeTime => 30;
        /// <summary>
        /// Seconds between polls while Waiting.
        /// </summary>
        private double InquiryInterval => 3;
        private DORLERIA.Publications.INotificationService? _notifications;
        private DRATAVEL.Network.INotificationListener? _listener;

        public DistributedLockRequest(CubeLockingDriver parent, byte[] anchorkey, bool exclusive = true, string? scope = null)
        {
            this.AnchorKey = anchorkey ?? throw new ArgumentNullException(nameof(anchorkey));
            this.Parent = parent ?? throw new ArgumentNullException(nameof(parent));
            this.Exclusive = exclusive;
            this.Scope = scope;

            _id = Interlocked.Increment(ref _seed);

            Token = CreateToken();
            TokenKey =  Token.ToBase32();

            // Continuations never change state themselves: they queue one of these events, and the
            // matching handler checks the state before moving on.
            AddHandler<AcquireEvent>(ProcessAcquire);
            AddHandler<SubscribeCompleteEvent>(ProcessSubscribeComplete);
            AddHandler<NotificationStatusEvent>(ProcessNotificationStatus);
            AddHandler<AnchorAttachmentEvent>(ProcessAnchorAttachment);
            AddHandler<InquiryCompleteEvent>(ProcessInquiryComplete);
            AddHandler<InquiryStartEvent>(ProcessInquiryStart);
            AddHandler<ReleaseEvent>(ProcessRelease);
            AddHandler<DisposeEvent>(ProcessDispose);
            AddHandler<ErrorEvent>(ProcessError);
            AddHandler<AcquireTimeoutEvent>(ProcessAcquireTimeout);
        }

        public override string ToString()
        {
            return "CUBEDLM(" + _id + ")";
        }

        protected bool Verbose => Common.ClassTrace.IsTraceEnabled(typeof(CubeLockingDriver));
                
        /// <summary>
        /// Because of the Conditional attribute, calls to this method are left out of builds
        /// without DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        private void TraceLock(string message)
        {
            if (Verbose)
            {
                Common.LogSeverity severity = Exclusive ? Common.LogSeverity.debug : Common.LogSeverity.debug;                
                Common.Log.Create(severity)
                    .WithHeader("M4610-04: CDLM " + message + " " + Common.DigestFormatter.To20String(AnchorKey))
                    .Submit();
            }
        }

        /// <summary>
        /// Does not release directly: it marks the request as disposed and queues a release, so
        /// teardown passes through Releasing, Disposing and Final.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            WasDisposed = true;
            QueueEvent(new ReleaseEvent());
        }
        /// <summary>
        /// The task completes when the lock is granted, and faults on failure, timeout or disposal;
        /// any Acquire made after the first fails at once, because the state is no longer Initial.
        /// </summary>
        public Task Acquire(TimeSpan? timeout = null)
        {
            return QueueEvent(new AcquireEvent(timeout)).Task;
        }
        protected override void OnEnterState(StatefulObject.StateBase? snew)
        {
            base.OnEnterState(snew);

            // Entering Subscribing publishes the lock attachment, and its outcome comes back as
            // SubscribeCompleteEvent.
            if (snew is Subscribing)
            {
                this.AttachRequest()
                    .ContinueWith(t => QueueEvent(new SubscribeCompleteEvent(t.Exception)));
            }
            else if (snew is Inquiry)
            {
                // A faulted or cancelled query arrives as an InquiryCompleteEvent carrying the
                // exception, so the result is read only after a successful run.
                this.InquiryRequest()
                    .ContinueWith(t => QueueEvent(new InquiryCompleteEvent(
                        t.IsFaulted ? t.Exception : (t.IsCanceled ? new TaskCanceledException(t) : null),
                        t.Status == TaskStatus.RanToCompletion && t.Result)));
            }
            else if (snew is Failed failed)
            {
                CompleteTrigger(failed.Error);
            }
            else if (snew is Granted )
            {
                CompleteTrigger();
            }
            else if (snew is Waiting)
            {
                // Each entry into Waiting schedules the next poll; the listener is added only on
                // the first entry, and its outcome arrives as NotificationStatusEvent.
                ScheduleTimer();
                if (!WasSubscribed)
                {                    
                    WasSubscribed = true;
                    this.NotificationsInstall()
                        .ContinueWith(t => QueueEvent(new NotificationStatusEvent(t.Exception)));
                }
            }
            else if (snew is Releasing)
            {
                // The detach outcome reuses SubscribeCompleteEvent; ProcessSubscribeComplete tells
                // it apart by the Releasing state.
                this.DetachRequest()
                    .ContinueWith(t => QueueEvent(new SubscribeCompleteEvent(t.Exception)));
            }
            else if (snew is Disposing)
            {   
                // Disposing at once queues the event that moves to Final.
                QueueEvent(new DisposeEvent());
            }
            else if (snew is Final)
            {
                OnEnterFinal();
            }
        }

        /// <summary>
        /// If Acquire is still pending here, its task fails with ObjectDisposedException; then the
        /// poll timer, the anchor listener and the parent's registration are removed.
        /// </summary>
        private void OnEnterFinal()
        {   
            CompleteTrigger(new ObjectDisposedException("DistributedLockRequest"));
            TimerScheduler.Instance.CancelTimeout(this);
            NotificationsUnRegister();
            Parent.UnRegister(this);            
        }
        private void ScheduleTimer()
        {
            TimerScheduler.Instance.SetTimeout(this, InquiryInterval, () => QueueEvent(new InquiryStartEvent()));
        }
        /// <summary>
        /// same becomes true only when the acquire is accepted, and the event is then completed
        /// later by CompleteTrigger; otherwise it is completed here with the error, e.g.
        /// InvalidOperationException when Acquire is called while Waiting.
        /// </summary>
        private void ProcessAcquire(AcquireEvent e)
        {
            bool same = false;
            Exception? error = null;
            try
            {
                if (State is Initial)
                {
                    Trigger = e;
                    if (e.Timeout is TimeSpan timeout)
                    {
                        // The delay is never cancelled; ProcessAcquireTimeout ignores it once this
                        // trigger has been completed.
                        Task.Delay(timeout).ContinueWith(_ => QueueEvent(new AcquireTimeoutEvent(e)));
                    }
                    SetState(new Subscribing());
                    same = true;
                }
                else
                {
                    throw new InvalidOperationException("E4609-40: cannot acquire in state [" + State + "].");
                }
            }
            catch (Exception x)
            {
                error = x;
            }
            if (!same)
            {
                e.Complete(error);
            }
        }
        private void ProcessSubscribeComplete(SubscribeCompleteEvent e)
        {
            if (State is Subscribing)
            {
                if (e.Error is null)
                {
                    SetState(new Inquiry());
                }
                else
                {
                    QueueEvent(new ErrorEvent(e.Error));
                }
            }
            else if (State is Releasing)
            {
                // A plain release stops at Released; a disposed request goes on through Disposing
                // to Final.
                if (WasDisposed == false)
                {
                    SetState(new Released());
                }
                else
                {
                    SetState(new Disposing());
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }
        private void ProcessNotificationStatus(NotificationStatusEvent e)
        {

        }
        private void ProcessAcquireTimeout(AcquireTimeoutEvent e)
        {
            // Matching by reference ignores timeouts whose trigger was already completed, since
            // CompleteTrigger sets Trigger to null; a live one fails the request with
            // TimeoutException.
            if (Trigger != null && ReferenceEquals(Trigger, e.Trigger))
            {
                ProcessError(new ErrorEvent(new TimeoutException("acquire timed out after " + e.Trigger.Timeout + ".")));
            }
        }
        private void ProcessAnchorAttachment(AnchorAttachmentEvent e)
        {
            if (State is Waiting)
            {
                // we'll use notifications to trigger inquiry.
                // this 'updates' the state, but we don't change our 'state' type
                // the state is resonsible that notifications are available, lock ownership enquired.

                SetState(new Inquiry());
            }
        }
        private void ProcessInquiryStart(InquiryStartEvent e)
        {
            // A poll arriving in any other state is reported, e.g. one that fires while an inquiry
            // started by a notification is still running.
            if (State is Waiting)
            {   
                SetState(new Inquiry());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }
        private void ProcessInquiryComplete(InquiryCompleteEvent e)
        {
            if (State is Inquiry)
            {   
                if (e.Error is null)
                {   
                    // Not granted goes back to Waiting, which schedules another poll
                    // InquiryInterval seconds later.
                    if (e.Granted)
                    {
                        SetState(new Granted());
                    }
                    else
                    {
                        SetState(new Waiting());                        
                    }
                }
                else
                {
                    QueueEvent(new ErrorEvent(e.Error));                    
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }
        private void ProcessRelease(ReleaseEvent e)
        {
            // Every state before Final, including Failed and Granted, sends a detach; a repeated
            // release during Releasing is dropped silently, and one after Final is reported.
            if (State is not Final && State is not Releasing )
            {
                SetState(new Releasing());
            }
            else
            {
                if (State is not Releasing)
                {
                    ReportUnhandledEvent(e);
                }
            }
        }
        private void ProcessDispose(DisposeEvent e)
        {
            if (State is not Final)
            {
                SetState(new Final());
            }
        }
        private void ProcessError(ErrorEvent e)
        {
            // Only the first error takes effect; once the state is Failed, Disposing or Final,
            // later errors are ignored.
            if (State is not Failed && State is not Disposing && State is not Final )
            {
                Exception error = e.Error.PruneToSignificant();
                Warning(true, "W4609-43: failed in state [" + State + "]: " + error.Message, error);                
                SetState(new Failed(error));
            }   
        }

        private async Task NotificationsInstall()
        {   
            // The notification service is awaited once from the parent and reused; any
            // notification for AnchorKey queues AnchorAttachmentEvent.
            _notifications = _notifications ?? await Parent.Notifications;                
            await _notifications.RegisterListener(AnchorKey, NotificationReceive);
        }
        private void NotificationReceive(object sender, NotificationEventArgs e)
        {
            QueueEvent(new AnchorAttachmentEvent());
        }
        private void NotificationsUnRegister()
        {
            if ( WasSubscribed )
                _notifications?.UnRegisterListener(AnchorKey, NotificationReceive);
        }        
        private AttachParameters BuildAttachmentParameters()
        {
            // use:
            // 'X' index - to denote exclusive locking, or 
            // 'S' index - to denote concurrent locking

            return new DRATAVEL.Data.AttachParameters()
            {
                Expires = DateTime.UtcNow.AddSeconds(MaximumLockLifeTime),
                ContentType = LockContentType,
                Index = (Exclusive ? "X" : "S"),
                ContentKey = Token
            };
        }
        private DRATAVEL.Data.AttachmentAccessControl BuildAccessControl()
        {
            // Grants read access to Scope when it is given, otherwise to the parent's user name,
            // which is "anonymous" without a security context.
            string name = this.Scope ?? Parent.UserName;

            AttachmentAccessControl accessControl = new AttachmentAccessControl()
            {
                Entries = new List<AccessControlEntry>()
            };

            accessControl.Entries.Add(

                new DRATAVEL.Data.AccessControlEntry()
                {
                    UserName = name,
                    Privilege = DRATAVEL.Data.AccessPrivilege.Read
                });


            return accessControl;
        }
        private async Task<AttachResponse> AttachRequest()
        {
            AttachParameters param = BuildAttachmentParameters();
            param.AccessControl = BuildAccessControl();

            // The signature is computed after AccessControl is set, so the signer sees the full
            // parameters; without a security context the attachment is sent unsigned.
            if (this.Security != null)
            {
                param.Signature = this.Security.ComputeAttachmentSignature(this.AnchorKey, param);
            }

            return await Client.Attach(AnchorKey, new AttachParameters[] { param });
        }
        private async Task<AttachResponse> DetachRequest()
        {   
            _listener?.Dispose();
            _listener = null;
            // A fresh parameter set with the same token, index and content type as the attach,
            // switched to Detach.
            AttachParameters param = BuildAttachmentParameters();
            param.ActionCode = AttachAction.Detach;
            return await this.Client.Attach(AnchorKey, new AttachParameters[] { param });
        }
        /// <summary>
        /// Each inquiry uses a new DistributedLockQuery for this request; true means the lock is
        /// held.
        /// </summary>
        private Task<bool> InquiryRequest()
        {
            return new DistributedLockQuery(this).IsLockHeld();
        }
        private static byte[] CreateToken()
        {
            byte[] result = new byte[32];
            // Uses a cryptographic random generator, so tokens of different requests differ with
            // overwhelming likelihood.
            System.Security.Cryptography.RandomNumberGenerator.Create().GetBytes(result);
            return result;
        }
        private void CompleteTrigger(Exception? error = null)
        {
            // The completion is handed to DeferredCompletionWorker instead of running inside the
            // event handler, and it captures the local copy because Trigger is cleared first.
            AcquireEvent? trigger = Trigger;
            if (trigger != null)
            {   
                // reset cookie so we're not called again.
                this.Trigger = null;

                DeferredCompletionWorker.Instance.QueueWork(() => trigger.Complete(error));
            }
        }
        private class Subscribing : StatefulObject.StateBase
        {
            public Subscribing() : base() { }
        }
        private class Inquiry : StatefulObject.StateBase
        {
            public Inquiry() : base() { }
        }
        private class Granted : StatefulObject.StateBase
        {
            public Granted() : base() { }
        }
        private class Waiting : StatefulObject.StateBase
        {
            public Waiting() : base() { }
        }
        private class Releasing : StatefulObject.StateBase
        {
            public Releasing() : base() { }
        }
        private class Released : StatefulObject.StateBase
        {
            public Released() : base() { }
        }
        private class Disposing : StatefulObject.StateBase
        {

            public Disposing() : base() { }
        }
        /// <summary>
        /// Holds the pruned error that CompleteTrigger passes to Acquire's task.
        /// </summary>
        private class Failed : StatefulObject.StateBase
        {
            public Exception Error { get; }
            public Failed(Exception error) : base()
            {
                this.Error = error;
            }
        }

        /// <summary>
        /// Its completion ends the task returned by Acquire; Timeout is optional.
        /// </summary>
        private class AcquireEvent : StatefulObject.WaitableEventTaskBase<int>
        {
            public TimeSpan? Timeout;
            public AcquireEvent(TimeSpan? timeout)
            {
                this.Timeout = timeout;
            }
        }
        /// <summary>
        /// Reports both attach and detach completions; Error is null on success.
        /// </summary>
        private class SubscribeCompleteEvent : StatefulObject.EventBase
        {
            public Exception? Error { get; }
            public SubscribeCompleteEvent(Exception? error) : base()
            {
                this.Error = error;
            }
        }
        private class InquiryStartEvent : StatefulObject.EventBase
        {
            public InquiryStartEvent() : base()
            {
            }
        }

        /// <summary>
        /// Granted is meaningful only when Error is null.
        /// </summary>
        private class InquiryCompleteEvent : StatefulObject.EventBase
        {

            public Exception? Error { get; }
            public Boolean Granted { get; }
            public InquiryCompleteEvent( Exception? error, Boolean granted) : base()
            {
                Granted = granted;
                this.Error = error;
            }
        }
        private class NotificationStatusEvent : StatefulObject.EventBase
        {
            public Exception? Error { get; }
            public NotificationStatusEvent(Exception? error) : base()
            {
                this.Error = error;
            }
        }
        private class AnchorAttachmentEvent : StatefulObject.EventBase
        {
            public AnchorAttachmentEvent()
            {

            }
        }        
        private class ErrorEvent : StatefulObject.EventBase
        {
            public Exception Error { get; }
            public ErrorEvent(Exception error) : base()
            {
                this.Error = error;
            }
        }
        private class ReleaseEvent : StatefulObject.EventBase
        {
            public ReleaseEvent() : base() { }
        }
        private class DisposeEvent : StatefulObject.EventBase
        {
            public DisposeEvent() : base() { }
        }
        /// <summary>
        /// Keeps the AcquireEvent that started the timeout, so ProcessAcquireTimeout can match it
        /// by reference.
        /// </summary>
        private class AcquireTimeoutEvent : StatefulObject.EventBase
        {
            public AcquireEvent Trigger { get; }
            public AcquireTimeoutEvent(AcquireEvent trigger) : base()
            {
                this.Trigger = trigger;
            }
        }
    }
}
