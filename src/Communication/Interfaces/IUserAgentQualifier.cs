/*
 * Classifies a user agent string: browser and mobile flags, redirector kinds, language,
 * application and version, plus the original string and a cookie switch.
 */
using System;

namespace Communication.Interfaces
{
    [Common.ObjectFactoryAttribute]
    public interface IUserAgentQualifier
    {
        Boolean DisableCookies { get; }
        Boolean IsMozilla { get; }
        Boolean IsMobile { get; }
        String Language { get; }
        Boolean IsWindowsRedirector { get; }
        Boolean IsOSXRedirector { get; }
        Boolean IsDAVFSRedirector { get; }
        String OriginalString { get; }
        String Application { get; }
        String Version { get; }
    }
}
