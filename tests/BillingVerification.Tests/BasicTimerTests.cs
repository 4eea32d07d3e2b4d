/*
 * Drives BasicTimer on a DispatcherMonoWrapper hosted by a GameObject, and time moves only through
 * the Frames helper's frame runs. A one-shot timer must call back once after its delay, then stay
 * quiet and report that it is not running, and then fire again when it is run again. A repeating
 * timer must keep calling back until Stop.
 */
using GALMEZA.Billing.Verification;
using GALMEZA.Dispatcher;
using UnityEngine;
using Xunit;

namespace BillingVerification.Tests
{
    public class BasicTimerTests
    {
        [Fact]
        public void OneShotTimerCallsBackOnceAfterItsTimeAndCanRunAgain()
        {
            GameObject host = new GameObject("Timers");
            int calls = 0;
            BasicTimer timer = new BasicTimer(host.AddComponent<DispatcherMonoWrapper>(), t => calls++, false, 0.3f);

            timer.Run();
            // 0.15 seconds is half the 0.3 second delay, so no call may have come yet.
            Frames.RunFor(0.15);
            Assert.Equal(0, calls);
            Assert.True(Frames.RunUntil(() => calls == 1, 2));
            Frames.RunFor(0.5);
            Assert.Equal(1, calls);
            Assert.False(timer.IsRunning);

            timer.Run();
            Assert.True(Frames.RunUntil(() => calls == 2, 2));
            UnityEngine.Object.Destroy(host);
        }

        [Fact]
        public void RepeatingTimerCallsBackAgainUntilStopped()
        {
            GameObject host = new GameObject("Timers");
            int calls = 0;
            BasicTimer timer = new BasicTimer(host.AddComponent<DispatcherMonoWrapper>(), t => calls++, true, 0.05f);

            timer.Run();
            Assert.True(Frames.RunUntil(() => calls >= 3, 2));
            timer.Stop();
            // Any call counted after Stop, during the following 0.3 seconds, would make the final
            // assertion fail.
            int stoppedAt = calls;
            Frames.RunFor(0.3);
            UnityEngine.Object.Destroy(host);

            Assert.Equal(stoppedAt, calls);
        }
    }
}
