using System;
using System.Security.Cryptography.X509Certificates;

using DORLERIA.Security;
using DRATAVEL.Network.Abstract;

using global::Security.P4536.Data;
using global::Security.Context;

using Common;

namespace DRATAVEL.Security
{
    /// <summary>
    /// Implements signer's public key resolution using the CUBE host services
    /// certificate lookup; used as a general CUBE certificate lookup service.
    /// </summary>
    internal static class CubeHostCertificateResolver
    {
        private static bool ShowVerbose => ClassTrace.IsTraceEnabled(typeof(CubeHostCertificateResolver));

        private static void Trace(bool condition, string message, params object[] data)
        {
            // Logged at debug severity with the class name padded to 30 characters.
            if(condition) Common.Log.CreateDebug().
                WithHeader("[{0,-30}] {1}", nameof(CubeHostCertificateResolver), message).
                WithData(data).
                Submit();
        }

        private static void Warning(bool condition, string message, params object[] data)
        {
            // This uses debug severity too, just like Trace.
            if(condition) Common.Log.CreateDebug().
                WithHeader("[{0,-30}] {1}", nameof(CubeHostCertificateResolver), message).
                WithData(data).
                Submit();
        }

        /// <summary>
        /// Resolve a group signer certificate using CUBE host lookup.
        /// </summary>
        /// <param name="fcc">CUBE host service.</param>
        /// <param name="sigref">Signer reference.</param>
        /// <returns>A X509 certificate.</returns>
        public static X509Certificate2 LookupCertificate(this IFunctionCallContext fcc, GroupSignerReference sigref)
        {
            // This maps a group signer reference onto a plain SignerReference using only the user
            // name and key identifier.
            return fcc.LookupCertificate(new SignerReference
            {
                UserName = sigref.UserName,
                KeyIdentifier = sigref.KeyIdentifier,
            });
        }

        /// <summary>
        /// Resolve a signer certificate using CUBE host lookup.
        /// </summary>
        /// <param name="fcc">CUBE host service.</param>
        /// <param name="sigref">Signer reference.</param>
        /// <returns>A X509 certificate.</returns>
        /// <exception cref="ApplicationException">Certificate not found.</exception>
        public static X509Certificate2 LookupCertificate(this IFunctionCallContext fcc, SignerReference sigref)
        {
            X509Certificate2 certificate = null;

            Trace(ShowVerbose, "R4288-74: CUBE host certificate lookup " + sigref.UserName + " ...", sigref.ToDebugString());

            // Rows are checked in the order the data layer returns them; the first X.509 row that
            // loads wins.
            var table = fcc.DA.CertificateLookup(sigref);

            foreach(var r in table)
            {
                // The type must match "X.509" exactly, case included; rows of any other type are
                // skipped without logging.
                if(r.CertificateType == "X.509")
                {
                    var cert = TryLoadX509Certificate(r.Encoded);
                    if(cert != null)
                    {
                        certificate = cert;
                        break;
                    }
                }
            }
        
            // This is reached both when no rows exist and when every X.509 row failed to load.
            if(certificate == null)
            {
                throw new ApplicationException("E4288-15: certificate not found.");
            }
            return certificate;
        }

        private static X509Certificate2 TryLoadX509Certificate(byte[] encoded)
        {
            X509Certificate2 certificate = null;

            try
            {
                // Bad encodings are logged and give null, so one corrupt row does not stop the
                // search of later rows.
                certificate = new X509Certificate2(encoded);
            }
            catch(Exception x)
            {
                Warning(true, "W4288-17: CUBE certificate loading error [" + x.GetType().Name + "]:", x);
            }
            return certificate;
        }
    }
}
