/*
 * Sets process-wide ServicePointManager options: certificates are accepted only when the platform
 * reports no SSL policy errors, TLS 1.2 is the only protocol enabled, and Expect100Continue is
 * turned on.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Wrapper
{
    public static class TLSValidator
    {
        private static bool OnValidateCertificate(Object sender,
                                                    X509Certificate certificate,
                                                    X509Chain chain,
                                                    SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public static void OverrideValidation()
        {
            // Add the event handler for validating the certificate.
            ServicePointManager.ServerCertificateValidationCallback =
                new RemoteCertificateValidationCallback(OnValidateCertificate);
            // A plain assignment rather than a bitwise OR, so any protocol enabled elsewhere is
            // replaced by TLS 1.2 alone.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = true;
        }
    }
}
