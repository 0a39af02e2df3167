/*
 * Tracks one adapter of a service, with a settable state and an expiration time that can only move
 * later.
 */
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical.Elements;
using System;

namespace BRIVOTEC.Network.Services.Resolver
{
    public class ServiceAdapterEntry
    {
        public const double DefaultLifeTime = 60d;

        //

        public ServiceAdapterEntry(NetworkAddress address)
        {
            AdapterAddress = address ?? throw new ArgumentNullException(nameof(address));
        }

        //

        public NetworkAddress AdapterAddress { get; }

        public ServiceAdapterState State { get; set; }

        public DateTime ExpirationTime { get; private set; }

        //
        //  Returns true if the expiration time was updated

        public bool SetExpirationTime(DateTime argument)
        {
            bool updated = false;

            // --

            if (DateTime.MinValue == argument)
            {
                // DateTime.MinValue means no expiry was given, so the default lifetime of 60
                // seconds from now is used instead.
                argument = DateTime.UtcNow.AddSeconds(DefaultLifeTime);
            }

            // --

            if (ExpirationTime < argument)
            {
                // Only a later time is stored: with a stored expiry of now+90 s, a call passing
                // now+30 s changes nothing and returns false.
                ExpirationTime = argument;

                updated = true;
            }

            return updated;
        }
    }
}
