using System;
using System.Security.Cryptography.X509Certificates;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECPem
    {
        /// <summary>
        /// The client certificate of a PEM certificate and its PEM private key; null when either
        /// does not read.
        /// </summary>
        public static X509Certificate2 certificate(string certPem, string keyPem, Action<string> console, Action<string, Exception> onException)
        {
            console?.Invoke("SOLNOTECPem.certificate");
            try
            {
                return X509Certificate2.CreateFromPem(certPem, keyPem);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECPem.certificate", e);
                return null;
            }
        }
    }
}
