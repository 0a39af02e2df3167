/*
 * Runs one process-wide cache object that turns cryptogram lookups into queued events on a state
 * machine inherited from StatefulObject. Callers register or remove ICryptogramHandler instances
 * and ask for decryption through static methods; both only queue events, which the handlers bound
 * in the constructor process later. A registration event edits the shared handler set and switches
 * the state to Active while any handler is registered and to Inactive once none are. A decrypt
 * event snapshots the handlers, tries each in order, and completes its waitable task with the
 * first available protection or with an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Common;
using Common.Collections;
using Common.Stateful;

using DORLERIA.Diagnostics;
using DORLERIA.Security.Data;

namespace DORLERIA.Security
{
	public class DORLERIACryptogramCache : StatefulObject
	{
		#region Static interface

		/// <summary>
		/// Replaced by Reset, so Instance may return a different object after a reset.
		/// </summary>
		private static Lazy<DORLERIACryptogramCache> _instance;

		public static DORLERIACryptogramCache Instance => _instance.Value;

		/// <summary>
		/// Creates the instance on first use, since it reads Instance.
		/// </summary>
		public static bool IsActive => Instance.State is Active;

		static DORLERIACryptogramCache()
		{
			Reset();
		}

		#endregion
		#region Construction

		/// <summary>
		/// Locked by both processing methods, because a decrypt copies it while registrations may
		/// change it.
		/// </summary>
		private readonly OrderedSet<ICryptogramHandler> _handlers;

		private DORLERIACryptogramCache()
		{
			_handlers = new OrderedSet<ICryptogramHandler>();

			// Binds each event type to its processing method, so queued events of that type reach
			// it.
			AddHandler
			(
				new Action<RegisterHandlerEvent>(ProcessRegisterHandler)
			);

			AddHandler
			(
				new Action<DecryptEvent>(ProcessDecrypt)
			);
		}

		#endregion
		#region Reset

		protected bool Verbose => false;

		public static void Reset()
		{
			// Disposes the old instance only if it was ever created, so a reset before first use
			// builds nothing just to dispose it.
			if (_instance?.IsValueCreated ?? false)
			{
				_instance.Value?.Dispose();
			}

			// Construction is deferred until the next access to Instance.
			_instance = new Lazy<DORLERIACryptogramCache>
			(
				() =>
				{
					return new DORLERIACryptogramCache();
				}
			);
		}

		#endregion
		#region Register handlers

		/// <summary>
		/// When remove is true the handler is taken out of the set, otherwise it is added.
		/// </summary>
		public static void RegisterHandler(ICryptogramHandler handler, bool remove)
		{
			Instance.QueueEvent(new RegisterHandlerEvent(handler, remove));
		}

		#endregion
		#region Handle QueryCryprogramEvents

		/// <summary>
		/// The returned task finishes when the queued DecryptEvent is completed, with a protection
		/// or an error.
		/// </summary>
		public static Task<IPublicationProtection> Lookup(CryptogramSource argument)
		{
			var e = Instance.QueueEvent(new DecryptEvent(argument));

			return e.Task;
		}

		#endregion
		#region Events

		private class Inactive : StatefulObject.StateBase
		{
		}

		private class Active : StatefulObject.StateBase
		{
		}

		private class RegisterHandlerEvent : StatefulObject.EventBase
		{
			public ICryptogramHandler Handler { get; }

			public bool Remove { get; }

			public RegisterHandlerEvent(ICryptogramHandler handler, bool remove)
			{
				Handler = handler;
				Remove = remove;
			}
		}

		private class DecryptEvent : StatefulObject.WaitableEventTaskBase<CryptogramSource, IPublicationProtection>
		{
			public DecryptEvent(CryptogramSource parameters) : base(parameters)
			{
			}
		}

		#endregion

		private void ProcessRegisterHandler(RegisterHandlerEvent e)
		{
			lock (_handlers)
			{			
				if (e.Remove)
				{
					_handlers.Remove(e.Handler);
				} 
				else
				{
					_handlers.Add(e.Handler);
				}

				// Example: registering a first handler gives one entry, so the state becomes
				// Active; removing it leaves none, so the state becomes Inactive.
				if (_handlers.Any())
				{
					if (!(State is Active))
					{
						SetState(new Active());
					}
				}
				else
				{
					if (!(State is Inactive))
					{
						SetState(new Inactive());
					}
				}
			}
		}

		/// <summary>
		/// DecryptWork completes the event itself, so this method completes it only when copying
		/// the handlers or starting that work throws.
		/// </summary>
		private void ProcessDecrypt(DecryptEvent e)
		{
			var decrypt = false;
			Exception error = null;

			try
			{
				ICryptogramHandler[] handlers;

				lock (_handlers)
				{
					handlers = _handlers.ToArray();
				}

				DecryptWork(e, handlers);

				decrypt = true;
			}
			catch (Exception x)
			{
				error = x;
			}

			if (!decrypt)
			{
				e.Complete(error);
			}
		}

		/// <summary>
		/// Example: with handlers A, B, C, if A throws it is logged and skipped, if B returns a
		/// protection that is not available it is skipped, and if C returns an available one, C's
		/// protection becomes the result and the loop stops.
		/// </summary>
		private async void DecryptWork(DecryptEvent e, ICryptogramHandler[] handlers)
		{
			Exception error = null;
			IPublicationProtection result = null;

			try
			{
				foreach (var handler in handlers)
				{
					IPublicationProtection p;

					try
					{
						p = await handler.TryDecrypt(e.Parameters);
					}
					catch (Exception x)
					{
						Warning
						(
							Verbose,
							$"W5107-05: DORLERIA cryptogram handler failed:",
							x
						);

						continue;
					}

					if (p != null)
					{
						if (p.IsAvailable)
						{
							result = p;
							break;
						}
					}
				}

				if (result != null)
				{
					e.Result = result;
				} 
				else
				{
					// Reached when no handler gave an available protection, including when no
					// handler is registered.
					error = new ApplicationException($"E5001-04: cryptogram {e.Parameters.ContentKey.To20String()} could not be decrypted.");
				}
			}
			catch (Exception x)
			{
				error = x;
			}

			// Called exactly once per event here, with null error after a result was set.
			e.Complete(error);
		}
	} // class DORLERIACryptogramCache
} // namespace DORLERIA.Security
