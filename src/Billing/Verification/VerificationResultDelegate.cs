/*
 * Handler for IVerificator.OnVerificationResult, receiving the outcome and its purchase.
 */
namespace GALMEZA.Billing.Verification
{
    public delegate void VerificationResultDelegate(VerificationResult result, IPurchaseData data);
}
