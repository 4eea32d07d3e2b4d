/*
 * Timer subclass whose every cycle is one fixed wait, set once in the constructor.
 */
namespace GALMEZA.Billing.Verification
{
    using UnityEngine;
    using System.Collections;

    public class BasicTimer : Timer
    {
        private float _waitTime;

        public BasicTimer(MonoBehaviour beh, OnTimerCompleteCallback callback, bool isInfinite, float time) : base(beh, callback, isInfinite)
        {
            _waitTime = time;
        }

        protected override IEnumerator TimerBehaviour()
        {
            // Counts real-time seconds, so changes to Time.timeScale, such as pausing, do not
            // stretch the wait.
            yield return new WaitForSecondsRealtime(_waitTime);
        }
    }
}
