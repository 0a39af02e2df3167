/*
 * Turns a notification event into notification info. GetInfo logs the event kind, wraps the event
 * arguments in a private default info object and returns it as a one-element array in an already
 * completed task.
 */
using DORLERIA.Notifications.Abstract;
using Common;
using System;
using System.Threading.Tasks;

namespace DORLERIA.Notifications
{
    public class DORLERIANotificationAcquirer : INotificationAcquirer
    {
        public ICollectionManager   Collections { get; }

        public DORLERIANotificationAcquirer(ICollectionManager collections)
        {
            // A null collection manager is rejected at construction.
            Collections = collections ?? throw new ArgumentNullException(nameof(collections));
        }

        public Task<INotificationInfo[]> GetInfo(NotificationEventArgs args)
        {
            Log.Restraint("U5092-14: TODO: GetInfo({0})!", args.Kind);

            INotificationInfo info = new DefaultNotificationInfo(args);

            return Task.FromResult(new INotificationInfo[] { info });
        }

        /// <summary>
        /// Adds nothing to NotificationInfoBase; it exists so the acquirer can instantiate that
        /// base directly from the event arguments.
        /// </summary>
        class DefaultNotificationInfo : NotificationInfoBase
        {
            public DefaultNotificationInfo(NotificationEventArgs args) : base(args)
            {
            }
        }
    }
}
