/*
 * Contract for a purchase verifier: configured through Setup, fed purchases by WritePurchaseData,
 * reporting outcomes through OnVerificationResult.
 */
namespace GALMEZA.Billing.Verification
{
    public interface IVerificator
    {
        event VerificationResultDelegate OnVerificationResult;
        void WritePurchaseData(IPurchaseData data);
        void Setup(byte applicationID, VerificationTimers timersConfig, 
                   ConnectionInfo info, ICertificateStorage certificateStorage);
    }
}
