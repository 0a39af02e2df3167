/*
 * Two contracts: a configuration that lists OAuth2 service profiles, and a manager that opens a
 * profile by client ID and secret.
 */
using System;
using System.Collections.Generic;
using Common;

namespace Communication.Interfaces {
    public interface IOAuthConfiguration {

        IEnumerable <IOAuth2ServiceProfile> GetServiceProfiles();
    }

    public interface IOAuth2ProfileManager:System.IServiceProvider {
        IOAuth2ServiceProfile OpenServiceProfile(string clientid,string clientsecret);
    }
}
