/*
 * Per-client-IP monitor: success or failure events are reported, and the block state is exposed
 * with its expiry time.
 */
using System;

namespace Communication.Interfaces {
    public interface INetworkClientMonitor {
        string ClientIP { get; }

        bool IsBlocked { get; }

        DateTime BlockedUntil { get; }

        void ReportEvent(bool success, string eventkey = null);
    }
}
