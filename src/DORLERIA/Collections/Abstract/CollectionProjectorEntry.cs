/*
 * Runs a collection's file-system projector through an event-driven state machine: Initial or
 * Failed goes to Mounting, then RawMounted, Synchronizing and Ready, and Disposing tears it down.
 * Callers get the projector through FS. That call returns the current mounted projector or queues
 * an AcquireEvent. ProcessAcquire answers the event at once or parks it in one of two waiter
 * queues: acquisition waiters for a merely mounted projector, ready waiters for a synchronized
 * one. Mounting and synchronizing run on worker tasks and report back by queuing events. Each
 * state entered then runs ProjectorAssessment, which releases the matching waiters with the
 * projector or with the error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using DORLERIA.Collections.Data;
using DORLERIA.FileSystems;
using DORLERIA.Manifest;
using DORLERIA.Security;
using Common.Stateful;
using Security.Context;
using Common;
using Task = System.Threading.Tasks.Task;

namespace DORLERIA.Collections.Abstract
{
	internal
	abstract
	class CollectionProjectorEntry : CollectionEntry
	{
		readonly Lazy<IFileSystemProjector>						_fs;
		readonly WaitableEventQueue<AcquireEvent>				_acquisitionwaiters;
		readonly WaitableEventQueue<AcquireEvent>				_readywaiters;
		Lazy<IPublicationManifest>								_manifest;
		Lazy<ISecurityContext>									_author;

		protected
		abstract
		IFileSystemProjector	ValidateProjector();

		protected override		bool						CanModifyParameters
								=> !_fs.IsValueCreated; // can't modify FS before creating it

		protected				IFileSystemProjector		CurrentProjector
								=> (State as Mounted)?.FS;

		public	override		IFileSystemProjector		FS
								=> AcquireProjector();

		public	override		IPublicationManifest		Manifest
								=> Collections.ManifestCache.GetEntry(PresentationPath).Result?.Manifest;

		protected	CollectionProjectorEntry(ICollectionPresenter parent, string uri)
			: base(parent, uri)
		{
			// Lazy, so ValidateProjector runs only on first Value access; once created,
			// CanModifyParameters turns false.
			_fs							= new Lazy<IFileSystemProjector>(ValidateProjector);

			_acquisitionwaiters			= new WaitableEventQueue<AcquireEvent>();
			_readywaiters				= new WaitableEventQueue<AcquireEvent>();

			// Creates fresh lazies for manifest and author; the author lazy reads Manifest when
			// evaluated.
			InvalidateManifest();

			AddHandler<AcquireEvent>(ProcessAcquire);
			AddHandler<MountCompletedEvent>(ProcessMountCompleted);
			AddHandler<SynchronizationStartEvent>(ProcessSynchronizationStart);
			AddHandler<SynchronizationCompletedEvent>(ProcessSynchronizationCompleted);
		}

				void						InvalidateManifest()
		{
			_manifest						= new Lazy<IPublicationManifest>(ValidateManifest);
			_author							= new Lazy<ISecurityContext>(ValidateAuthor);
		}

				/// <summary>
				/// Reads manifest.xml through FS, so it goes through AcquireProjector and must not
				/// run during event processing. Any failure, a missing file or a bad parse, yields
				/// a warning and null. The finally block still disposes the stream when Read
				/// throws.
				/// </summary>
				IPublicationManifest		ValidateManifest()
		{
			System.IO.Stream				stream				= null;

			try
			{
				stream						= FS.OpenFile("manifest.xml", FileMode.Open, FileAccess.Read);
				return						XmlManifestFactory.Read(stream);
			}
			catch(Exception e)
			{
				Warning(ShowWarnings
						, $"M4424-10: collection {FileName.Quote()} manifest file unavailable [{e.GetType().Name}]:"
						, e);
				return null;
			}
			finally
			{
				stream?.Dispose();
			}
		}
				/// <summary>
				/// Null unless a manifest with an author exists and an ICertificateManager service
				/// is registered; a missing service gives null through the ?. call.
				/// </summary>
				ISecurityContext			ValidateAuthor()
		{
			ISecurityContext				result				= null;
			var								manifest			= Manifest;

			if(manifest != null)
				if(manifest.Author != null)
					result						= Collections.TryGetService<ICertificateManager>()?.LookupContext(manifest.Author, true);

			return								result;
		}

		/// <summary>
		/// Marks the status replicated whenever a Replication object exists.
		/// </summary>
		protected	override	CollectionMountStatus		GetMountStatus()
		{
			var								result				= base.GetMountStatus();
			var								replication			= Replication;
			if(replication != null)
			{
				replication.GetReplicationStatus();
				result.IsReplicated		= true;
			}
			return								result;
		}

		/// <summary>
		/// The base handler runs first; each case then starts the work that belongs to the new
		/// state.
		/// </summary>
		protected	override	void					OnEnterState(StatefulObject.StateBase snew)
		{
			base.OnEnterState(snew);

			switch(snew)
			{
			case Mounting mng		: Trace(Verbose
											, $"M4377-02: mounting {FileName.Quote()}" +
											  $" => {CollectionURI.Quote()} ..."
											, ObjectDebugFormatter.ToDebugString(new
											{
												CollectionURI,
												UserName = Parameters.Security?.UserName,
												Parameters.ConnectionString,
												Parameters.ContainerFile,
												Parameters.MountPath,
											})
											);

										// Validation runs on a worker task, not inside the state
										// handler, and the result comes back as a
										// MountCompletedEvent or an ErrorEvent.
										Task.Factory.StartNew(ProjectorMount);
										break;

			case RawMounted rmounted
									: ProjectorAssessment();
										break;

			case Synchronizing sync
									: ProjectorSynchronize(sync)
										.ContinueWith(t =>
										{
											if(t.Exception == null)
													QueueEvent(new SynchronizationCompletedEvent());
											else	QueueEvent(new ErrorEvent(t.Exception));
										});
										break;

			case Ready				r								
									: ProjectorAssessment();
										break;

			// Passing the failure error releases both waiter queues with that error.
			case Failed				failed							
									: ProjectorAssessment(failed.Error);
										break;

			// Every pending waiter fails with ObjectDisposedException before the teardown starts.
			case Disposing			disposing
									: ProjectorAssessment(new ObjectDisposedException("E4377-04: collection entry disposed."));
										var previous			= disposing.Previous;
									switch(previous)
									{
									// Unmounting runs on a worker; the continuation queues
									// DisposeCompletedEvent whatever the unmount outcome.
									case Mounted	mounted		: Task.Factory.StartNew(() =>
																		ProjectorUnMount(mounted.FS))
																		.ContinueWith(_ => QueueEvent(new DisposeCompletedEvent()));
																	break;
									// With no mounted projector there is nothing to unmount, so
									// disposal completes at once.
									default						: QueueEvent(new DisposeCompletedEvent());
																	break;
									}
									break;
			}
		}
		protected	override	void					OnEnterDisposing()
		{	// Do *NOT* do anything here, since this method may never be called!
		}

		/// <summary>
		/// An error releases both queues with that error. Without an error, acquisition waiters are
		/// released only when State is Mounted, and ready waiters only when State is Ready. For
		/// example, Failed with error X gives acceptcurrent = acceptpublished = true.
		/// </summary>
		void													ProjectorAssessment(Exception error = null)
		{
			bool		acceptcurrent
								= (State is Mounted && error == null)
								  || error != null;

			bool		acceptpublished
								= (State is Ready && error == null)
								  || error != null;

			if(acceptcurrent)
				DeferQueueCompletion(_acquisitionwaiters.Detach(), error);

			if(acceptpublished)
				DeferQueueCompletion(_readywaiters.Detach(), error);

			// If we are in raw mount state and we have a published request wait, we're starting a synchronization process.
			if(State is RawMounted
				&& 0 < _readywaiters.Count
				)
				QueueEvent(new SynchronizationStartEvent());
		}
		/// <summary>
		/// The projector is captured now, on the calling thread, so waiters get the projector of
		/// the state being assessed even if the state changes before the task runs.
		/// </summary>
		void													DeferQueueCompletion(WaitableEventQueue<AcquireEvent> queue, Exception error)
		{
			IFileSystemProjector							projector			= CurrentProjector;

			Task.Factory.StartNew(() => queue.Complete(error, e => AcquirePost(e, projector)));
		}
		/// <summary>
		/// A failure here is only logged as a warning and is not passed into the queue completion.
		/// </summary>
		void													AcquirePost(AcquireEvent @event, IFileSystemProjector projector)
		{
			try {
				Check(@event != null);

				@event.Result						= projector;
			} catch(Exception ex) {
				Warning(true, $"R4377-27: @{nameof(AcquirePost)} error:", ex);
			}
		}
		/// <summary>
		/// Initial and Failed first switch to Mounting, so the switch below sees Mounting and
		/// queues the event. That is how a failed entry retries mounting.
		/// </summary>
		void													ProcessAcquire(AcquireEvent @event)
		{
			var									needswait				= false;
			Exception							error					= null;

			try
			{
				switch(State)
				{
				case Initial			x	: SetState(new Mounting());
												break;

				case Failed				x	: SetState(new Mounting());
												break;
				}

               // Get the projector, possibly restarting the synchronization
               if(!@event.Synchronize)
				{
					switch(State)
					{
					// Non-synchronizing requests wait only for the mount; Enqueue's return value
					// decides whether the event is left pending.
					case Mounting				: needswait			= _acquisitionwaiters.Enqueue(@event);
                                                break;

                    case Mounted	mounted		: @event.Result		= mounted.FS;
												break;

					default						: throw new InvalidOperationException($"E4377-01: acquire not allowed in state [{State}].");
					}
				}
				else
				{
					switch(State)
					{
					case Mounting 				: needswait			= _readywaiters.Enqueue(@event);
                                                break;

					case RawMounted				: needswait			= _readywaiters.Enqueue(@event);

												  // Only the first ready waiter starts
												  // synchronization; later ones just join the queue,
												  // so no duplicate start events are raised.
												  if(_readywaiters.Count == 1)
												                        QueueEvent(new SynchronizationStartEvent());

												  break;

					case Synchronizing			: needswait			= _readywaiters.Enqueue(@event);
                                                break;

					case Ready 		published	: @event.Result		= published.FS;
												break;

					default						: throw new InvalidOperationException($"E4377-07: acquire not allowed in state [{State}].");
					}
				}
			}
			catch(Exception e)
			{
				// Thrown errors, including the wrong-state InvalidOperationException, are handed
				// to the event and not raised to the caller.
				error					= e;
			}

			// Queued events are completed later by ProjectorAssessment; all others complete here
			// with their Result or the error.
			if(!needswait)
				@event.Complete(error);
		}
		void													ProcessMountCompleted(MountCompletedEvent e)
		{
			switch(State)
			{
			// In any other state a late mount result is only reported.
			case Mounting mounting	: SetState(new RawMounted(e.Projector));
										break;

			default					: ReportUnhandledEvent(e);
										break;
			}
		}
		void													ProcessSynchronizationStart(SynchronizationStartEvent e)
		{
			switch(State)
			{
			// Synchronizing is built from the RawMounted state; Ready is built in turn from
			// Synchronizing.
			case RawMounted	rmounted: SetState(new Synchronizing(rmounted));
										break;

			default					: ReportUnhandledEvent(e);
										break;
			}
		}
		void													ProcessSynchronizationCompleted(SynchronizationCompletedEvent e)
		{
			switch(State)
			{
			case Synchronizing sync	: SetState(new Ready(sync));
										break;

			default					: ReportUnhandledEvent(e);
										break;
			}
		}
		/// <summary>
		/// Check forbids calls from inside event processing. FS always passes synchronize false, so
		/// it returns a mounted projector without waiting for synchronization.
		/// </summary>
		IFileSystemProjector									AcquireProjector(bool synchronize = false)
		{
			Check(!IsProcessing);

			return					CurrentProjector
									??
									QueueEvent(new AcquireEvent(synchronize)).Result;
		}

		/// <summary>
		/// Exceptions become an ErrorEvent and do not escape the worker task.
		/// </summary>
		void													ProjectorMount()
		{
			try
			{
				var					fs				= ValidateProjector();
				Trace(ShowValidation, $"M4377-08: using projector [{fs}].");
				QueueEvent(new MountCompletedEvent(fs));
			}
			catch(Exception e)
			{
				QueueEvent(new ErrorEvent(e));
			}
		}
		async	Task											ProjectorSynchronize(Synchronizing sync)
		{
			// A projector without IFileSystemReplication completes at once, so Synchronizing
			// proceeds straight to a SynchronizationCompletedEvent.
			if(sync.FS is IFileSystemReplication replication)
			{
				// The property pattern matches only a non-null Repositories; null prints the "no
				// repositories" text.
				Trace(Verbose, $"M4376-05: replication supported, synchronize " +
										  $"{(Parameters.Repositories is {Count: var c} ? $"{c} repositories" : " with no repositories")} " +
										  $"...", ObjectDebugFormatter.ToDebugString(Parameters));

				await								replication.SynchronizeAsync(Parameters.Repositories, Parameters.CreateIf);
			}
		}
		void													ProjectorUnMount(IFileSystemProjector fs)
		{
			try
			{
				// Check sits inside the try, so a call during processing only produces a warning.
				// Unmount errors are likewise swallowed, so disposal still completes.
				Check(!IsProcessing);

				if(fs is IFileSystemReplication replication)
				{
					Trace(Verbose, $"M4377-10: replication unmount ...");
					replication.UnMount();
				}
			}
			catch(Exception e)
			{
				Warning(true, $"W4377-11: collection unmount error ignored:", e);
			}
		}

	#region NESTED CLASSES
		class	SynchronizationStartEvent		: EventBase {}
		class	SynchronizationCompletedEvent	: EventBase {}
	#endregion
	}
}
