/*
 * Collects group certificate entries keyed by user name and merges duplicates, so each user keeps
 * one entry. Apply turns a sharing group's participants into entries through a mapper and sends
 * them down the same merge path. The builder methods return the collection itself, so calls can be
 * chained.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;

namespace DORLERIA.Security.Groups;

public class GroupCertificateCollection
{

    /// <summary>
    /// Keyed by user name. A later entry for a known user is merged into the first one rather than
    /// replacing it.
    /// </summary>
    private readonly Dictionary<String, GroupCertificateEntry> _certificates;

    public IEnumerable<GroupCertificateEntry> Certificates => _certificates.Values;

    public Boolean IsEmpty => _certificates.Count == 0;

    public Int32 Count => _certificates.Count;

    public GroupCertificateCollection()
    {
        _certificates = [ ];
    }

    public String ToDebugString()
    {
        StringBuilder b = new();
        
        foreach (GroupCertificateEntry certificate in _certificates.Values)
        {
            // The arguments are used out of order: the user name ({4}, padded to 10) comes before
            // the action ({3}). G and R mark group and repository membership.
            b.AppendFormat("- {0,-20} {1}{2} {4,-10} {3}",
                           certificate.Role,
                           certificate.InGroup
                               ? "G"
                               : " ",
                           certificate.InRepository
                               ? "R"
                               : " ",
                           certificate.Action,
                           certificate.UserName);
            b.AppendLine();
        }

        return b.ToString();
    }

    public GroupCertificateCollection WithCertificate(GroupCertificateEntry certificate)
    {
        String?                 username = certificate.UserName;
        GroupCertificateEntry? cert;

        // A repeat user mutates the stored entry through Merge, and the argument object itself is
        // not kept.
        if (!_certificates.TryGetValue(username!, out cert))
        {
            _certificates.Add(username!, certificate);
        }
        else
        {
            cert.Merge(certificate);
        }

        return this;
    }

    public GroupCertificateCollection WithCertificates(IEnumerable<GroupCertificateEntry> certificates)
    {
        foreach (GroupCertificateEntry certentry in certificates)
            WithCertificate(certentry);

        return this;
    }

    public GroupCertificateEntry TryGetEntry(String username)
    {
        // TryGetValue leaves the default in the out variable, so an unknown user yields null.
        _certificates.TryGetValue(username, out GroupCertificateEntry centry);

        return centry;
    }

    public void Apply(GroupSecurityMapper mapper,
                      SharingGroup        sgroup)
    {
        // Each participant is converted through the mapper and then merged exactly like
        // WithCertificate.
        foreach (SharingParticipant participant in sgroup.Participants)
            WithCertificate(new GroupCertificateEntry(mapper, participant));
    }

}
