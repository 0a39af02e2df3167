/*
 * Hands out distributed lock handles and keeps each open one in a dictionary keyed by its token
 * key until the handle calls UnRegister. The notification service for the repository location is
 * looked up lazily, once, on the first read of Notifications.
 */
using DORLERIA.Drivers.CUBE.Abstract;
using DORLERIA.Drivers.CUBE.Locking;
using DORLERIA.Publications;
using DORLERIA.Repositories;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORLERIA.Drivers.CUBE;

public class CubeLockingDriver : CubeDriverBase, DORLERIA.Repositories.IDistributedLockingService
{
    private readonly Lazy<Task<INotificationService>> _notifications;
    private readonly Dictionary<string, DistributedLockRequest> _locks;

    public Task<INotificationService> Notifications => _notifications.Value;

    public CubeLockingDriver(RepositoryDriverParameters parameters) : base(parameters)
    {
        _locks = new Dictionary<string, DistributedLockRequest>();
        _notifications = new(ValidateNotifications);
    }

    private async Task<INotificationService> ValidateNotifications()
    {
        return await RepositoryManager.Lookup(Parameters.Location).GetProperty<INotificationService>(Parameters.Security, null);
    }

    public IDistributedLockHandle OpenHandle(byte[] anchorkey, bool exclusive)
    {
        DistributedLockRequest request;

        // The dictionary is only touched under this lock, here and in UnRegister.
        lock (_locks)
        {
            request = new(this, anchorkey, exclusive, null);
            // Add throws if a request with the same token key is still registered.
            _locks.Add(request.TokenKey, request);
        }

        return request;
    }

    internal void UnRegister(DistributedLockRequest handle)
    {
        lock (_locks)
        {
            // Releasing a handle twice, or one that was never registered, only logs a warning.
            if (!_locks.Remove(handle.TokenKey))
                Warning(true, "W4612-01: GARRIVAN handle [" + handle + "] was not found, ignored.");
        }
    }
}
