/*
 * Named identification service with authority and password certificates and a URL. It is
 * initialized explicitly and raises an event when its root certificate list changes.
 */
using System;

namespace Security {
    public interface ISecurityIdentificationService {
        string Name { get; set; }

        string DisplayName { get; }

        ICertificate AuthorityCertificate { get; }

        ICertificate PasswordCertificate { get; }

        string URL { get; }

        event EventHandler RootCertificateListChanged;

        void Initialize();
    }
}
