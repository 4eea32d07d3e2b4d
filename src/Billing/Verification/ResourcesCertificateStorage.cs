/*
 * Loads a password-protected certificate from a Unity Resources TextAsset each time GetCertificate
 * is called.
 */
namespace GALMEZA.Billing.Verification
{
    using System.Security.Cryptography.X509Certificates;
    using UnityEngine;
    public sealed class ResourcesCertificateStorage : ICertificateStorage
    {
        private readonly string       Path;
        private readonly string       Password;
        
        public ResourcesCertificateStorage(string path, string password)
        {
            Path = path;
            Password = password;
        }
        
        public X509Certificate2 GetCertificate()
        {
            // Path is a Resources-relative path; a missing asset logs an error and yields null
            // instead of throwing.
            var asset = Resources.Load<TextAsset>(Path);
            if(asset == null)
            {
                Debug.LogErrorFormat("Certificate at {0} not exists!", Path);
                return null;
            }
            return new X509Certificate2(asset.bytes, Password);
        }
    }
}
