using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using DORLERIA.Security;
using DORLERIA.Security.Data;

using Common;

using global::Security;
using global::Security.Context;
using global::Security.Interfaces.Passwords;

namespace DRATAVEL.Security
{
    /// <summary>
    /// Host identity credential loader wrapper for <see cref="PfxProtectionService.OpenCredential"/>; functions
    /// open credentilas based on cartain kind of indicator strings carrying either a
    /// PFX file name and a password, or a Common Name, that can be interpreted by this
    /// class into a credential (certificate and private key) form for use in the operation
    /// of the host. If the source indication has wrong format, an <see cref="ArgumentException"/>
    /// is thrown.
    /// </summary>
    public class HostCertificateLoader
    {
        /// <summary>
        /// Open the host credential based on the source argument. If the argument is empty,
        /// an <see cref="ArgumentException"/> is thrown.
        ///
        /// source: common-name ||
        ///         either['x509-cn', 'common-name'] ':' common-name ||
        ///         either['x509-certhash', 'certhash'] ':' x509certhash-value
        ///
        /// If the source refers to a PFX file form, the PFX file is opened using the password string
        /// interpreting the password parmaeter as the plaintext password of the PFX file using:
        ///
        /// source: pfx-file '.pfx' ':' encryptedpassword
        ///
        /// encryptedpassword: plain ':' plaintext-password
        /// </summary>
        /// <param name="protection">Protection service.</param>
        /// <param name="argument">Credential source argument.</param>
        /// <param name="directory">Working directory for any relative PFX file path.</param>
        /// <returns>Security service.</returns>
        public static ISecurityContext OpenCredential(PfxProtectionService protection, string argument, string directory = null)
        {
            // A blank argument is rejected here; ConvertCertificateSource on its own would return
            // null for null input.
            if (String.IsNullOrWhiteSpace(argument))
            {
                throw new ArgumentException("E4985-20: credential argument required.");
            }
            var s = HostCertificateLoader.ConvertCertificateSource(argument);

            s.WorkingDirectory = directory;

            return HostCertificateLoader.OpenCredential(protection, s);
        }

        /// <summary>
        /// Open the host credential based on the source parameter.
        /// </summary>
        /// <param name="protection">Protection service.</param>
        /// <param name="source">Host certificate source.</param>
        /// <returns>Security service.</returns>
        public static ISecurityContext OpenCredential(PfxProtectionService protection, HostCertificateSource source)
        {
            var x = new CredentialParameters();

            // A PFX file takes precedence; otherwise the machine store is searched by common name
            // and certificate hash, and either may be null.
            if(source.PfxFile != null)
            {
                if(source.WorkingDirectory != null)
                {
                    // Path.Combine returns PfxFile unchanged when it is already rooted, so
                    // WorkingDirectory only affects relative paths.
                    x.FileName = System.IO.Path.Combine(source.WorkingDirectory, source.PfxFile);
                }
                else
                {
                    x.FileName = source.PfxFile;
                }
                x.Password = source.Password;
            }
            else
            { 
                x.Name = source.CommonName;
                x.CertHash = source.CertHash;
                x.UseStore = true;
                x.UseMachineStore = true;
            }
            return protection.OpenCredential(x);
        }

        /// <summary>
        /// Host credential generator.
        /// </summary>
        /// <param name="protection">Protection service.</param>
        /// <param name="commonname">Common name.</param>
        /// <param name="repositoryuri">Credential repository URI.</param>
        /// <param name="filename">Optional PFX file name.</param>
        /// <param name="workdir">Optional security directory.</param>
        /// <returns>Credential.</returns>
        public static ISecurityContext CreateCredential(IAONProtectionService protection,
            string commonname, string repositoryuri, string filename = null, string workdir = null)
        {
            var x = new CredentialParameters();

            x.Name = commonname;
            x.FileName = filename;
            x.RepositoryURI = repositoryuri;
            x.SecurityDirectory = workdir;

            // Without a file name the credential is created in the store; with one, the PFX gets
            // an empty plaintext password.
            if (filename == null)
            {
                x.UseStore = true;
            }
            else
            {
                x.Password = PasswordFactory.FromPlainText("");
            }

            var sr = protection.CreateCredential(x);
            // The hash of the new certificate is copied into the parameters so that the following
            // open finds exactly this credential.
            x.CertHash = sr.CertHashString;

            var security = protection.OpenCredential(x);

            // The parameters, including any password, stay attached to the returned context.
            security.SetAttribute("parameters", x);

            return security;
        }
    
        /// <summary>
        /// Convert PFX file password argument into native form.
        /// </summary>
        /// <param name="argument">Argument in form: <c>"plain:" PlainTextPassword</c>.</param>
        /// <returns>Interface to password data.</returns>
        /// <exception cref="ArgumentException">Malformed or unsupported argument.</exception>
        public static IPasswordHandle ConvertPassword(string argument)
        {
            // The split is limited to two parts, so a password may itself contain colons. For
            // example, "plain:a:b" gives the password "a:b".
            var splt = argument.Split(':', 2);
            IPasswordHandle a;

            if(2 == splt.Length)
            {
                if(splt[0] == "plain")
                {
                    a = PasswordFactory.FromPlainText(splt[1]);
                }
                else
                {
                    throw new ArgumentException("E4735-24: certificate source password format " + 
                        splt[0].Quote() + " unsupported.");
                }
            }
            else
            {
                throw new ArgumentException("E4735-23: certificate source PFX password parameter malformed.");
            }
            return a;
        }

        /// <summary>
        /// Convert a host certificate source from string to its internal form.
        /// </summary>
        /// <param name="argument">Argument.</param>
        /// <returns>Host certificate source.</returns>
        /// <exception cref="ArgumentException">Conversion error.</exception>
        public static HostCertificateSource ConvertCertificateSource(string argument)
        {
            HostCertificateSource source;
            
            if(argument != null)
            {
                source = new HostCertificateSource();

                // Only the first colon separates prefix and value, so the value keeps any further
                // colons.
                var s = argument.Split(':', 2);
                if(1 < s.Length)
                {
                    // Prefixes are matched case-sensitively; "CertHash:..." falls to the default
                    // branch and is rejected unless it ends in ".pfx".
                    switch(s[0])
                    {
                        case "certhash":
                        case "x509-certhash":
                            source.CertHash = s[1];
                            break;

                        case "common-name":
                        case "x509-cn":
                            source.CommonName = s[1];
                            break;

                        default:
                            // The extension check is case-sensitive, so "host.PFX:plain:x" is
                            // rejected.
                            if(System.IO.Path.GetExtension(s[0]) == ".pfx")
                            {
                                source.PfxFile = s[0];
                                source.Password = ConvertPassword(s[1]); 
                            }
                            else
                            {
                                throw new ArgumentException("E4735-22: certificate source " + 
                                    s[0].Quote() + " was not supported.");
                            }
                            break;
                    }
                }
                else
                {
                    // A bare PFX name with no colon leaves Password null.
                    if(System.IO.Path.GetExtension(argument) == ".pfx")
                    {
                        source.PfxFile = argument;
                    }
                    else
                    {
                        // PFX file name is not supposed to be used as a CN
                        source.CommonName = argument;
                    }
                }
            }
            else
            { 
                source = null;
            }
            return source;
        }   
    }

    /// <summary>
    /// Source definition for a host certificate source, referring to the host certificate store.
    /// </summary>
    public class HostCertificateSource
    {
        /// <summary>
        /// Host certificate source in form commonname.
        /// </summary>
        public string CommonName;

        /// <summary>
        /// Host certificate source in form certhash: SHA-1 certificate hash, when opened from
        /// the host store.
        /// </summary>
        public string CertHash;

        /// <summary>
        /// Host certificate source as a PFX file name with form &lt;filename&gt;.pfx:password.
        /// </summary>
        public string PfxFile;

        /// <summary>
        /// Passwrd from the host certificate source PFX file name, or null is unspecified.
        /// </summary>
        public IPasswordHandle Password;

        /// <summary>
        /// Used only for PFX paths; relative PfxFile values are combined with it.
        /// </summary>
        public string WorkingDirectory;
    }
}
