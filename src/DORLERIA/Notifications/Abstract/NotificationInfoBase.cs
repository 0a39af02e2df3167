using System;

namespace DORLERIA.Notifications.Abstract
{
	/// <summary>
	/// Provides common properties as a base class for 'INotificationInfo' implementations.
	/// </summary>
	//
	public abstract class NotificationInfoBase: INotificationInfo
	{
		/// <summary>
		/// Opaque notification 'kind' token.
		/// </summary>
		public string Kind       { get; }

		/// <summary>
		/// Opaque 'Instance' data method
		/// </summary>
		public string Instance   { get; }

		/// <summary>
		/// Opaque 'Content' data method.
		/// </summary>
		public string Content    { get; }

		/// <summary>
		/// Event timestamp method.
		/// </summary>
		public DateTime EventTime   { get; }

		/// <summary>
		/// Optional subject info method.
		/// </summary>
		public virtual string? Header  { get; }

		/// <summary>
		/// Optional body info method.
		/// </summary>
		public virtual string? Body    { get; }

		/// <summary>
		/// Optional actions info method.
		/// </summary>
		public virtual string? Actions { get; }

		/// <summary>
		/// Optional notification parameters attribute required to dispatch notifications direct to clients.
		/// </summary>
		public virtual object? Parameters { get; } = null;

		/// <summary>
		/// Optional notification status method.
		/// </summary>
		public virtual NotificationReceiptStatus Status { get; }

		/// <summary>
		/// Optional capture flag method.
		/// </summary>
		public virtual bool ShouldCapture { get; } = false;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="args">A 'NotificationEventArgs' object to initialize special properties.</param>
		//
		public NotificationInfoBase(NotificationEventArgs args)
		{
			Kind      = args.Kind;
			// A non-string Instance or Content becomes null here and is not converted with
			// ToString.
			Instance  = args.Instance as string;
			Content   = args.Content  as string;
			// Copied from the args so that info built later keeps the time the event was raised.
			EventTime = args.EventTime;
		}

		/// <summary>
		/// Override for 'ToString()'
		/// </summary>
		/// <returns>The type name.</returns>
		public override String ToString()
		{
			return GetType().Name;
		}
	}
}
