/*
 * Loads a password-protected certificate file from disk on every request, for use as the billing
 * connection's client certificate.
 */
using System.Security.Cryptography.X509Certificates;
using System.IO;
using UnityEngine;

namespace GALMEZA.Billing.Verification
{
    public sealed class ExternalCertificateStorage : ICertificateStorage
    {
        private readonly string _path;
        private readonly string _password;

        public ExternalCertificateStorage(string path, string password)
        {
            _path = path;
            _password = password;
        }

        public X509Certificate2 GetCertificate()
        {
            X509Certificate2 cert = null;
            
            try
            {
                // Reads a PKCS#12 file with its password. A missing file or a wrong password is
                // logged and returns null, which yields an empty certificate collection.
                cert = new X509Certificate2(File.ReadAllBytes(_path), _password);
            }
            catch (System.Exception exc)
            {
                Debug.LogErrorFormat("Unable to load certificate at {0}. Error message:{1}", _path, exc.Message);
            }
            
            return cert;
        }
    }
}
