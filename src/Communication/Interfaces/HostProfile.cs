/*
 * Holds a served site's host name and builds its external base URL from that name and a secure
 * flag.
 */
using System;
using Common;
using Communication.Diagnostics;
using Communication.Server.HTTP.Abstract;

namespace Communication.Interfaces
{
/// <summary>
/// Host name and external address of a served site ...
/// </summary>
public class HostProfile
{
    public string HostName { get; set; }

    public string ExternalURL { get; set; }

    public Uri SiteLocation { get; set; }

    public HostProfile() { }

    public HostProfile(string hostname,bool secure=false) : this()
    {
        HostName = hostname ;

        string protocol = secure ? "https:" : "http:" ;

        ExternalURL = protocol + "//" + hostname + "/" ;
    }
}
}
