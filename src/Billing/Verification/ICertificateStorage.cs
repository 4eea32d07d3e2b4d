/*
 * Abstracts where the X509 certificate passed to verification setup comes from.
 */
namespace GALMEZA.Billing.Verification
{
    using System.Security.Cryptography.X509Certificates;
    public interface ICertificateStorage
    {
        X509Certificate2 GetCertificate();
    }
}
