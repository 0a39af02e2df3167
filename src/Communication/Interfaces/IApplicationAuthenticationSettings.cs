/*
 * Application authentication settings, resolvable as a service provider, with an anonymous-access
 * switch.
 */
using System;

namespace Communication.Interfaces {
    public interface IApplicationAuthenticationSettings :IServiceProvider {

		bool AllowAnonymous { get; }
	}
}
