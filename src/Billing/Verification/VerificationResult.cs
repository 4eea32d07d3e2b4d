/*
 * Outcome reported through VerificationResultDelegate: error, retry later, or success.
 */
namespace GALMEZA.Billing.Verification
{
    public enum VerificationResult : byte
    {
        Error = 0,
        TryAgain = 1,
        Success = 2
    }
}
