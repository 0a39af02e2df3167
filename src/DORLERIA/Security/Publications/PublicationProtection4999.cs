/*
 * Manages a shared symmetric key for a publication as an event-driven state machine. Public calls
 * only queue events, handlers act according to the current state, and async repository work
 * reports back by queuing completion events. On the writer path, the first push or participant add
 * moves Initial to Creating and a random key is generated. From Created, the key is wrapped in a
 * CMS envelope for the actor and participants and stored in repositories until the state reaches
 * Available. On the reader path, pulls move Initial to Searching and try queued repositories one
 * at a time until one decrypts the envelope, or the queue runs dry and the state becomes Failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Threading.Tasks;
using DORLERIA.Diagnostics;
using DORLERIA.Publications;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using Common;
using Common.Collections;
using Common.Stateful;
using Security.Context;
using Security.Extensions;
using Security.Protection;
using Serialization.BER;

namespace DORLERIA.Security.Publications
{
    internal class PublicationProtection4999 : StatefulObject, IPublicationProtection
    {
        /// <summary>
        /// Grows only while Creating. That is before the lazy recipient list is first built,
        /// because the envelope is only produced from Pushing onward.
        /// </summary>
        private readonly OrderedSet<ISecurityContext>      _participants;
        /// <summary>
        /// Pushes that arrived during key generation. They are requeued on entering Created and
        /// replay against that state.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent> _creationwaiters;
        /// <summary>
        /// Push and pull events waiting for the outcome. They are completed in bulk on Available or
        /// Failed, or with an error when every upload of a round fails.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent> _availablewaiters;
        /// <summary>
        /// Repositories with an upload in flight. PushCompleted removes entries, and a Pushing
        /// round ends when this set becomes empty.
        /// </summary>
        private readonly OrderedSet<IRepositoryLocator>    _pushpending;
        /// <summary>
        /// Pull requests not yet tried. SearchContinue consumes them oldest first.
        /// </summary>
        private readonly WaitableEventQueue<PullEvent>     _pullpending;
        /// <summary>
        /// Repositories that already hold the cryptogram, so a repeat push to one of them returns
        /// the content key at once.
        /// </summary>
        private readonly OrderedSet<IRepositoryLocator>    _available;
        /// <summary>
        /// Created only when a search is exhausted.
        /// </summary>
        private          List<Exception>?                  _errors;
        private readonly Int32                             _id;
        /// <summary>
        /// Lazy values, so the envelope is encrypted once and the same cryptogram and hash are
        /// reused for every repository. The first access needs _keymat to be set.
        /// </summary>
        private readonly Lazy<CmsRecipientCollection>      _cmsrecipients;
        private readonly Lazy<byte[]>                      _content;
        private readonly Lazy<byte[]>                      _contentkey;
        private          Object?                           _keyorigin;
        /// <summary>
        /// Either 16 random bytes generated here or the decrypted envelope content taken from a
        /// pull.
        /// </summary>
        private          byte[]?                           _keymat;
        public           ISecurityContext?                 Actor { get; set; }

        private Byte[] Content => _content.Value;

        /// <summary>
        /// SHA-256 of the encoded envelope. It is handed to push callers and written as the
        /// publication's content key.
        /// </summary>
        public Byte[] CryptogramContentKey => _contentkey.Value;

        public Boolean IsAvailable => State is Available;

        /// <summary>
        /// Throws until key material exists.
        /// </summary>
        public String KeyIdentifier => GetKeyIdentifier();

        /// <summary>
        /// ToArray takes a snapshot of the repositories that hold the cryptogram.
        /// </summary>
        public IEnumerable<String> Locations => _available.Select(r => r.Location)
                                                          .ToArray();

        private ISecurityContext[]? Participants { get; set; }

        private CmsRecipientCollection Recipients => _cmsrecipients.Value;

        public PublicationProtection4999(ISecurityContext actor)
        {
            Actor               = actor ?? throw new ArgumentNullException(nameof(actor));
            _id                 = ObjectNumberFactory.GetNextID();
            _creationwaiters    = new();
            _availablewaiters   = new();
            _pushpending        = new();
            _pullpending        = new();
            _participants       = new();
            _available          = new();
            _content            = new(ValidateContent);
            _contentkey         = new(ValidateContentKey);
            _cmsrecipients      = new(ValidateRecipients);

            // Each event type routes to exactly one handler, and state changes happen inside these
            // handlers.
            AddHandler<PushEvent>(ProcessPush);
            AddHandler<PullEvent>(ProcessPull);
            AddHandler<ProtectEvent>(ProcessProtect);
            AddHandler<ParticipantsAddEvent>(ProcessParticipantsAdd);
            AddHandler<KeyGeneratedEvent>(ProcessKeyGenerated);
            AddHandler<PushCompletedEvent>(ProcessPushCompleted);
            AddHandler<PullCompletedEvent>(ProcessPullCompleted);
            AddHandler<SearchExhaustedEvent>(ProcessSearchExhausted);

            Actor = actor;
        }

        protected Boolean Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIAPublicationProtectionVerboseTraceFlag));

        protected override Boolean ShowEvents => base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(DORLERIAPublicationProtectionEventsTraceFlag));

        public override String ToString() => $"PublicationProtection({_id})";

        /// <summary>
        /// Encrypts the raw key material as CMS enveloped data to every recipient certificate and
        /// returns its encoding. _content caches the result.
        /// </summary>
        private Byte[] ValidateContent()
        {
            if (_keymat is null)
                throw new InvalidOperationException("E4999-14: key-material unavailable.");

            EnvelopedCms envelope = new(new ContentInfo(_keymat));

            envelope.Encrypt(Recipients);

            Byte[] cryptogram = envelope.Encode();

            Trace(Verbose,
                  $"M5000-08: CMS cryptogram generated {cryptogram.Length} bytes:",
                  BERNode.Parse(cryptogram)
                         .ToPrettyString());

            return cryptogram;
        }

        private Byte[] ValidateContentKey() => Content.ToSHA256();

        /// <summary>
        /// The actor comes first, followed by the participants in insertion order. Each recipient
        /// uses the context's certificate.
        /// </summary>
        private CmsRecipientCollection ValidateRecipients()
        {
            CmsRecipientCollection collection = new()
                                                {
                                                    new(Actor!.GetX509Certificate2(false))
                                                };

            foreach (ISecurityContext context in _participants)
            {
                collection.Add(new(context.GetX509Certificate2(false)));
            }

            return collection;
        }

        /// <summary>
        /// Each returned task finishes when a handler or a waiter queue completes the queued event.
        /// </summary>
        public Task AddParticipants(params ISecurityContext[] participants)
            => QueueEvent(new ParticipantsAddEvent(participants)).Task;

        public Task<byte[]> ProtectContent(byte[] plaintext)
            => QueueEvent(new ProtectEvent(false, plaintext)).Task;

        public Task<byte[]> UnProtectContent(byte[] ciphertext)
            => QueueEvent(new ProtectEvent(true, ciphertext)).Task;

        public Task<byte[]> Push(IRepositoryLocator repository)
            => QueueEvent(new PushEvent(repository)).Task;

        public Task Pull(IRepositoryLocator repository,
                         byte[]             contentkey)
            => QueueEvent(new PullEvent(repository, contentkey)).Task;

        /// <summary>
        /// Runs the entry actions per state: Creating starts key generation, Created replays parked
        /// pushes, Pushing starts uploads, Searching tries the next pull, Available releases all
        /// waiters and Failed fails them.
        /// </summary>
        protected override void OnEnterState(StateBase? snew)
        {
            base.OnEnterState(snew);

            switch (State)
            {
                case Creating:
                    GenerateKey();
                    break;

                case Created:
                    _creationwaiters.Requeue(e => QueueEvent(e));
                    break;

                case Pushing:
                    OnEnterPushing();
                    break;

                case Searching:
                    SearchContinue();
                    break;

                case Available:
                    _availablewaiters.Complete(null, SetWaiterResult);
                    // Untried pulls are also completed without error once any pull has produced
                    // the key.
                    _pullpending.Complete(null, null);
                    break;

                case Failed failed:
                    _availablewaiters.Complete(failed.Error, null);
                    break;
            }
        }

        /// <summary>
        /// Only push waiters receive the content key as a result. Pull waiters complete with no
        /// value.
        /// </summary>
        private void SetWaiterResult(WaitableEvent e)
        {
            if (e is PushEvent push)
            {
                push.Result = CryptogramContentKey;
            };
        }

        /// <summary>
        /// Starts one upload per pending repository and discards the combined task. Each result
        /// arrives later as a PushCompletedEvent.
        /// </summary>
        private void OnEnterPushing()
            => Task.WhenAll(_pushpending.Select(PushToRepository));

        /// <summary>
        /// Example: a push to A while Creating is parked. On Created it replays, A joins
        /// _pushpending, the state becomes Pushing, and the push waits until Available.
        /// </summary>
        private void ProcessPush(PushEvent e)
        {
            Boolean          enqueued = false;
            Exception?       tocks    = null;

            try
            {
                if (State is Initial)
                    SetState(new Creating());

                switch (State)
                {
                    case Creating:

                        // Waits for our encryption key to be generated
                        enqueued = _creationwaiters.Enqueue(e);
                        break;

                    case Created:

                        // Protection-key available, insert repository before pushing...
                        _pushpending.Add(e.Parameters);
                        // Pushing remembers Created, so a round in which every upload fails can
                        // fall back to it and accept new pushes.
                        SetState(new Pushing(State));
                        enqueued = _availablewaiters.Enqueue(e);
                        break;

                    case Pushing:

                        if (!_available.Contains(e.Parameters))
                        {
                            // No cryptogram available, so add it to be pushed...
                            if (_pushpending.Add(e.Parameters))
                                _ = PushToRepository(e.Parameters);
                            enqueued = _availablewaiters.Enqueue(e);
                        }
                        else
                            e.Result = CryptogramContentKey;

                        break;

                    case Available:

                        if (!_available.Contains(e.Parameters))
                        {
                            // No cryptogram available, so add it to be pushed...
                            _pushpending.Add(e.Parameters);
                            // A new round started from Available records Available as its previous
                            // state.
                            SetState(new Pushing(State));
                            enqueued = _availablewaiters.Enqueue(e);
                        }
                        else
                            e.Result = CryptogramContentKey;

                        break;

                    default:
                        throw new InvalidOperationException($"E4999-13: cannot push in state [{State}].");
                }
            }
            catch (Exception tock)
            {
                tocks = tock;
            }

            // Events handed to a queue are completed later. Every other event, including one that
            // failed, completes here.
            if (!enqueued)
                e.Complete(tocks);
        }

        /// <summary>
        /// The first pull starts the search, and later pulls only add candidate repositories. In
        /// Available a pull completes at once without error.
        /// </summary>
        private void ProcessPull(PullEvent e)
        {
            Boolean    enqueued = false;
            Exception? tocks    = null;

            try
            {
                switch (State)
                {
                    case Initial:
                        enqueued = _pullpending.Enqueue(e);
                        SetState(new Searching());
                        break;

                    case Searching:
                        enqueued = _pullpending.Enqueue(e);
                        break;

                    case Available:
                        break;

                    default:
                        throw new InvalidOperationException($"E4999-16: cannot pull in state [{State}].");
                }
            }
            catch (Exception tock)
            {
                tocks = tock;
            }
            
            if (!enqueued)
                e.Complete(tocks);
        }

        /// <summary>
        /// Protection needs the key immediately and never waits, so calls made before Available
        /// fail.
        /// </summary>
        private void ProcessProtect(ProtectEvent e)
        {
            Boolean    enqueued = false;
            Exception? tocks    = null;

            try
            {
                switch (State)
                {
                    case Available:
                        enqueued = ProtectWork(e);
                        break;

                    default:
                        throw new InvalidOperationException($"E5000-01: protect operation not possible in state [{State}].");
                }
            }
            catch (Exception tock)
            {
                tocks = tock;
            }

            if (!enqueued)
                e.Complete(tocks);
        }

        /// <summary>
        /// Participants can only be added before the envelope is built. The first add also starts
        /// key creation, just like a first push.
        /// </summary>
        private void ProcessParticipantsAdd(ParticipantsAddEvent e)
        {
            Exception? tocks = null;

            try
            {
                if (State is Initial)
                    SetState(new Creating());

                switch (State)
                {
                    case Creating:
                        _participants.AddRange(e.Parameters);
                        break;

                    default:
                        throw new InvalidOperationException($"E5000-07: cannot assign participants in state [{State}].");
                }
            }
            catch (Exception tock)
            {
                tocks = tock;
            }

            e.Complete(tocks);
        }

        /// <summary>
        /// Outside Creating, a key event is reported as unhandled and does not replace existing key
        /// material.
        /// </summary>
        private void ProcessKeyGenerated(KeyGeneratedEvent e)
        {
            switch (State)
            {
                case Creating:

                    _keyorigin = e;
                    _keymat    = e.KeyMaterial;

                    SetState(new Created());
                    return;
            }

            ReportUnhandledEvent(e);
        }

        /// <summary>
        /// When the last upload of a round returns, the state becomes Available if any upload
        /// succeeded. Otherwise the waiters fail and the previous state returns. Example: A fails
        /// and B succeeds, so Succeeded is true and the state becomes Available.
        /// </summary>
        private void ProcessPushCompleted(PushCompletedEvent e)
        {
            _pushpending.Remove(e.Repository);

            if (e.Error is null)
            {
                _available.Add(e.Repository);

                if (State is Pushing round)
                    round.Succeeded = true;
            }

            switch (State)
            {
                case Pushing pushing
                    when (_pushpending.Count == 0):

                    if (pushing.Succeeded)
                    {
                        // Cryptogram included at least once!
                        SetState(new Available());
                    }
                    else
                    {
                        // No cryptogram was pushed, must abort...
                        _availablewaiters.Complete(new ApplicationException("E4999-21: cryptogram information not found."), null);
                        SetState(pushing.Previous);
                    }

                    break;
            }
        }

        private void ProcessPullCompleted(PullCompletedEvent e)
        {
            switch (State)
            {
                case Searching:

                    // A successful pull adopts the decrypted content as the key. A failed pull
                    // moves on to the next queued repository.
                    if (e.Error is null)
                    { // Cryptogram located...
                        _keyorigin = e;
                        _keymat    = e.KeyMaterial;

                        Trace(Verbose, $"M4999-20: protection-key {KeyIdentifier} available.");
                        
                        SetState(new Available());
                        break;
                    }

                    // Not found: go back and enqueue _another_ back of the line search...
                    SearchContinue();
                    break;

                default:
                    ReportUnhandledEvent(e);
                    break;
            }
        }

        /// <summary>
        /// SearchContinue raises this when no untried pull remains. The combined errors become the
        /// error of the Failed state.
        /// </summary>
        private void ProcessSearchExhausted(SearchExhaustedEvent e)
        {
            switch (State)
            {
                case Searching:
                    _errors ??= new();
                    _errors.Add(new ApplicationException($"E5139-10: DORLERIA cryptogram search failed."));
                    SetState(new Failed(_errors.CombineToOne()));
                    break;
            }

            ReportUnhandledEvent(e);
        }

        /// <summary>
        /// 16 bytes of cryptographic randomness. They are delivered as an event, so the move to
        /// Created happens inside ProcessKeyGenerated.
        /// </summary>
        private void GenerateKey()
        {
            // Generate a shared encryption key...
            Byte[] keymat = new Byte[16];
            RandomNumberGenerator.Create()
                                 .GetBytes(keymat);

            QueueEvent(new KeyGeneratedEvent(keymat));
        }

        /// <summary>
        /// Takes the oldest untried request and parks it with the availability waiters, so it
        /// completes whether the search ends in Available or Failed.
        /// </summary>
        private void SearchContinue()
        {
            if (_pullpending.Count > 0)
            {
                PullEvent next = _pullpending.Dequeue();

                _availablewaiters.Enqueue(next);
                PullFromRepository(next);
            }
            else
            {
                QueueEvent(new SearchExhaustedEvent());
            }

            
        }

        /// <summary>
        /// Fetches the envelope by content key and decrypts it with the actor's certificates. Every
        /// exception is caught, so a completion event is always queued with either the key material
        /// or the error.
        /// </summary>
        private async void PullFromRepository(PullEvent e)
        {
            Exception? error       = null;
            Byte[]?    cryptogram  = null;
            Byte[]?    keymaterial = null;

            try
            {
                e.Repository.GetRepositoryService(out IStreamRepositoryAsync   streams, Actor!);

                using (MemoryStream ms = new())
                {
                    using (Stream so = await streams.Get(e.ContentKey))
                        await so.CopyToAsync(ms);

                    cryptogram = ms.ToArray();
                }

                EnvelopedCms cms = new();

                cms.Decode(cryptogram);
                cms.Decrypt(Actor!.GetX509CertificateCollection());

                keymaterial = cms.ContentInfo.Content;
            }
            catch (Exception tocks)
            {
                Warning(true, "W4999-19: DORLERIA failed to pull protection-key:", tocks);
                error = tocks;
            }
            
            QueueEvent(new PullCompletedEvent(e, error, cryptogram, keymaterial));
        }

        /// <summary>
        /// Runs synchronously and returns false, so the caller completes the event immediately with
        /// its result.
        /// </summary>
        private Boolean ProtectWork(ProtectEvent e)
        {
            Aes3424Protection protection = new();

            protection.SetKey(_keymat!);

            if (e.UnProtect)
                e.Result = protection.UnProtect(e.Parameters);
            else
                e.Result = protection.Protect(e.Parameters);

            return false;
        }

        /// <summary>
        /// SHA-256, then SHA-1 of that hash, encoded as Base32. It depends only on the key bytes,
        /// so every holder of the key derives the same identifier.
        /// </summary>
        private String GetKeyIdentifier()
        {
            Byte[]? keymat = _keymat;

            if (keymat is null)
                throw new InvalidOperationException("E5001-06: key-material unavailable.");

            return keymat.ToSHA256()
                         .ToSHA1()
                         .ToBase32();
        }

        /// <summary>
        /// Writes a publication record anchored at the actor's protection-log key, with the
        /// envelope hash as its content key, and then stores the envelope itself. Any failure is
        /// reported through PushCompletedEvent.
        /// </summary>
        private async Task PushToRepository(IRepositoryLocator repository)
        {
            Exception? error = null;

            try
            {
                repository.GetRepositoryService(out IPublicationService          service, Actor!);
                repository.GetRepositoryService(out IStreamRepositoryAsync       streams, Actor!);

                Byte[]    cryptogramkey = Content.ToSHA256();
                Byte[]    cryptokeylog  = PublicationOperations.GetUserAnchorKey(Actor!.UserName,
                                                                                                       "protection-log");
                PublicationWriteParameters parameters    = new()
                                                    {
                                                        ContentType   = "quasadex:security:P4999-15",
                                                        Anchors       = [cryptokeylog],
                                                        ContentKey    = cryptogramkey,
                                                        AttachmentIndex = "."
                                                    };

                await service.Write(parameters, Actor);

                using (MemoryStream s = new(Content))
                    cryptogramkey = await streams.Put(s);

            }
            catch (Exception tocks)
            {
                error = tocks;
            }

            QueueEvent(new PushCompletedEvent(repository, error));
        }

        [SuppressMessage("ReSharper", "ClassNeverInstantiated.Local")]
        private class Creating : StateBase
        {
            // Generate our encryption key
            public Creating()
            {
            }
        }

        [SuppressMessage("ReSharper", "ClassNeverInstantiated.Local")]
        private class Created : StateBase
        {
            // Publication assembled: resume any waiters for our encryption key...
            public Created()
            {
            }
        }

        /// <summary>
        /// Previous is the state to return to if no upload in the round succeeds. Succeeded is set
        /// by the first successful completion.
        /// </summary>
        [SuppressMessage("ReSharper", "ClassNeverInstantiated.Local")]
        private class Pushing : StateBase
        {
            // Store protection-key to publication address...
            public Pushing(StateBase previous)
            {
                Previous = previous;
            }

            public StateBase Previous { get; }

            public Boolean Succeeded { get; set; }
        }

        [SuppressMessage("ReSharper", "ClassNeverInstantiated.Local")]
        private class Searching : StateBase
        {
            // Find protection-key in address space...
            public Searching()
            {
            }
        }

        [SuppressMessage("ReSharper", "ClassNeverInstantiated.Local")]
        private class Available : StateBase
        {
            // Publication assembled: resume any waiters for our encryption key...
            public Available()
            {
            }
        }

        [SuppressMessage("ReSharper", "ClassNeverInstantiated.Local")]
        private class Failed : StateBase
        {
            // Publication failed: cannot make publication...
            public Failed(Exception error)
            {
                Error = error;
            }

            public Exception Error { get; }
        }

        /// <summary>
        /// Once the cryptogram is stored, Result carries the content key.
        /// </summary>
        private class PushEvent : WaitableEventTaskBase<IRepositoryLocator, Byte[]>
        {
            // Ensure that the creation information is stored at the specified location.
            public PushEvent(IRepositoryLocator parameters) : base(parameters)
            {
            }
        }

        /// <summary>
        /// Carries the repository to try and the content key to fetch from it.
        /// </summary>
        private class PullEvent : WaitableEventTaskBase<Int32>
        {
            public PullEvent(IRepositoryLocator repository, Byte[] contentkey)
            {
                Repository = repository;
                ContentKey = contentkey;
            }

            public Byte[]                   ContentKey { get; }
            public IRepositoryLocator       Repository { get; }
        }

        /// <summary>
        /// UnProtect selects decryption, so one event type serves both directions.
        /// </summary>
        private class ProtectEvent : WaitableEventTaskBase<byte[], byte[]>
        {
            public ProtectEvent(Boolean unprotect, byte[] parameters) : base(parameters)
            {
                UnProtect = unprotect;
            }

            public Boolean UnProtect { get; }

            public override String ToString() => $"{GetType().Name}({UnProtect})";
        }

        private class ParticipantsAddEvent : WaitableEventTaskBase<ISecurityContext[], Int32>
        {
            public ParticipantsAddEvent(ISecurityContext[] parameters) : base(parameters)
            {
            }
        }

        private class KeyGeneratedEvent : EventBase
        {
            public KeyGeneratedEvent(Byte[] keymat)
            {
                KeyMaterial = keymat;
            }

            public Byte[] KeyMaterial;
        }

        private class PushCompletedEvent : EventBase
        {
            public PushCompletedEvent(IRepositoryLocator repository, Exception? error)
            {
                Error      = error;
                Repository = repository;
            }

            public Exception?         Error      { get; }
            public IRepositoryLocator Repository { get; }
        }

        private class SearchExhaustedEvent : EventBase
        {
            // Fail the process since we've settled for the last possible location.
            public SearchExhaustedEvent()
            {
            }
        }

        /// <summary>
        /// Trigger is the pull that produced this event. Cryptogram and KeyMaterial are set only
        /// when the fetch and decryption succeeded.
        /// </summary>
        private class PullCompletedEvent : EventBase
        {
            public PullCompletedEvent(PullEvent  e,
                                      Exception? error,
                                      byte[]?    content,
                                      byte[]?    keymaterial)
            {
                Trigger    = e;
                Cryptogram = content;
                KeyMaterial     = keymaterial;
                Error      = error;
            }

            public byte[]?      Cryptogram  { get; }
            public byte[]?      KeyMaterial { get; }
            public Exception?   Error       { get; }
            public PullEvent    Trigger     { get; }
        }
    }
}
