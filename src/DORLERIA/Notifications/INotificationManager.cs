/*
 * Contract for raising an event asynchronously, identified by a kind string, for an instance and
 * its content.
 */
using DORLERIA.Configuration;
using DORLERIA.Namespaces;
using System.Threading.Tasks;

namespace DORLERIA.Notifications
{
	public interface INotificationManager
	{
		Task RaiseEvent(string kind, object instance, object content);
	}
}
