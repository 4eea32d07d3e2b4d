/*
 * Runs the Dispatcher's queued actions each frame on Unity's main thread.
 */
using GALMEZA.Dispatcher;
using UnityEngine;

namespace GALMEZA.Dispatcher
{
    public class DispatcherMonoWrapper : MonoBehaviour
    {
        private void Update()
        {
            Dispatcher.Instance.InvokePending();
        }
    }
}
