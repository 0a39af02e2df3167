using System;

namespace DORLERIA.Notifications
{
	/// <summary>
	/// Defines basic properties that must be made available to an DORLERIA notification dispatcher.
	/// </summary>
	public class NotificationEventArgs
	{
		/// <summary>
		/// Public property for the event "kind" property used by the dispatcher to determine which
		/// notifications handlers should receive this notification.
		/// </summary>
		public string Kind { get; }

		/// <summary>
		/// Object instance associated with this notification.
		/// </summary>
		public object? Instance { get; }

		/// <summary>
		/// Event content associated with this session.
		/// </summary>
		public object? Content { get; }

		/// <summary>
		/// Event timestamp to preserve the event time for later dispatch.
		/// </summary>
		public DateTime EventTime { get; }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="kind">Required notification kind string. This becomes the read-only 'Kind' property.</param>
		/// <param name="instance">Optional event instance object.</param>
		/// <param name="content">Optional content associated with this notification event.</param>
		//
		public NotificationEventArgs (string kind, object? instance = null, object? content = null)
		{
			// The time is taken when the args are built, which happens before the raise is queued,
			// so it records when Raise was called and not when dispatch ran.
			EventTime = DateTime.UtcNow;
			// Kind is required because the dispatcher matches it against the acquirer map.
			Kind      = kind ?? throw new ArgumentNullException(nameof(kind));
			Instance  = instance;
			Content   = content;
		}
	}
}
