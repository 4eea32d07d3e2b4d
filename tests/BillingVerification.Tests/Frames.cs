using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using Xunit;

// The engine's frame loop and the Dispatcher are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BillingVerification.Tests
{
    // Plays Unity's main thread: runs frames until done() holds or the seconds run out.
    static class Frames
    {
        public static bool RunUntil(Func<bool> done, double seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Engine.RunFrame();
                Thread.Sleep(5);
            }
            return true;
        }

        public static void RunFor(double seconds)
        {
            RunUntil(() => false, seconds);
        }
    }
}
