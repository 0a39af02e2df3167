// Starts the stand-in certificate authority: authority PREFIX [ROOTFILE]
// (e.g. http://127.0.0.1:4663/ca4663/); ROOTFILE receives its root certificate, for the trusted roots.
using Stubs.Authority;

using var authority = new StandInCertificateAuthority(args[0]);
if (args.Length > 1)
{
    File.WriteAllBytes(args[1], authority.RootCertificate.RawData);
}
Console.WriteLine("stand-in certificate authority at " + authority.Location + " (" + authority.RootCertificate.Subject + "); ENTER ends it.");
Console.ReadLine();
