/*
 * Callback a Timer invokes with itself after each completed cycle.
 */
namespace GALMEZA.Billing.Verification
{
    public delegate void OnTimerCompleteCallback(Timer timer);
}
