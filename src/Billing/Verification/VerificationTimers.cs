/*
 * Immutable holder of three float durations passed to IVerificator.Setup; how each one is used is
 * up to the verifier.
 */
namespace GALMEZA.Billing.Verification
{
    public sealed class VerificationTimers
    {
        public readonly float VerifyPaymentTime;
        public readonly float VerifyDelayPaymentTime;
        public readonly float FirstMinuteVerifyTime;

        public VerificationTimers(float paymentTime, float delayPaymentTime, float firstMinuteTime)
        {
            VerifyPaymentTime = paymentTime;
            VerifyDelayPaymentTime = delayPaymentTime;
            FirstMinuteVerifyTime = firstMinuteTime;
        }
    }
}
