using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALMEZA.Dispatcher;
using UnityEngine;
using Xunit;

namespace BillingVerification.Tests
{
    public class DispatcherTests
    {
        [Fact]
        public async Task ActionsFromAnotherThreadRunInOrderOnceOnTheCallingThreadPastOneThatThrows()
        {
            List<int> ran = new List<int>();
            List<int> threads = new List<int>();
            // Queue from a thread-pool thread so that Invoke cannot run the actions inline.
            await Task.Run(() =>
            {
                Dispatcher.Instance.Invoke(() => { ran.Add(1); threads.Add(Environment.CurrentManagedThreadId); });
                Dispatcher.Instance.Invoke(() => { throw new InvalidOperationException("queued failure"); });
                Dispatcher.Instance.Invoke(() => { ran.Add(2); threads.Add(Environment.CurrentManagedThreadId); });
            });
            // Invoke from another thread only queues; nothing runs until InvokePending.
            Assert.Empty(ran);

            Dispatcher.Instance.InvokePending();
            // A second drain must run nothing again, and the throwing action must not stop the one
            // after it.
            Dispatcher.Instance.InvokePending();

            Assert.Equal(new[] { 1, 2 }, ran);
            Assert.All(threads, id => Assert.Equal(Environment.CurrentManagedThreadId, id));
        }

        [Fact]
        public void MonoWrapperRunsPendingActionsInAFrame()
        {
            GameObject host = new GameObject("Dispatcher");
            host.AddComponent<DispatcherMonoWrapper>();
            bool ran = false;
            Dispatcher.Instance.Invoke(() => ran = true);

            Engine.RunFrame();
            UnityEngine.Object.Destroy(host);

            Assert.True(ran);
        }
    }
}
