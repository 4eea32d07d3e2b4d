/*
 * Base for timers run as coroutines on a given MonoBehaviour. Loop waits on the subclass's
 * TimerBehaviour, then calls the completion callback, repeating only for infinite timers.
 * IsRunning is true while a loop coroutine is held.
 */
namespace GALMEZA.Billing.Verification
{
    using UnityEngine;
    using System.Collections;
    
    public abstract class Timer
    {
        private MonoBehaviour          _coroutineRunner;
        
        private OnTimerCompleteCallback  _completeCallback;
        /// <summary>
        /// The running Loop instance; null means stopped, and StopCoroutine needs this same object.
        /// </summary>
        private IEnumerator _loopCoroutine;
        
        public bool IsRunning { get { return _loopCoroutine != null; } }
        public bool IsInfinite { get; private set; }

        protected Timer(MonoBehaviour beh, OnTimerCompleteCallback callback, bool isInfinite)
        {
            _coroutineRunner = beh;
            _completeCallback = callback;

            IsInfinite = isInfinite;            
        }
        
        protected abstract IEnumerator TimerBehaviour();
        
        private IEnumerator Loop()
        {
            while(true)
            {
                yield return TimerBehaviour();
                
                // Stopping first clears IsRunning, so the callback sees a finite timer as finished
                // and may Run it again.
                if(!IsInfinite) { Stop(); }
                
                if(_completeCallback != null)
                {
                    _completeCallback(this);
                }
            }
        }
        
        public void Run()
        {
            // Any current loop is stopped first, so Run restarts the wait rather than running two
            // loops.
            Stop();
            
            if(_loopCoroutine == null)
            {
                _loopCoroutine = Loop();
            }
            
            _coroutineRunner.StartCoroutine(_loopCoroutine);
        }
        
        public void Stop()
        {
            if(_loopCoroutine != null)
            {
                _coroutineRunner.StopCoroutine(_loopCoroutine);
            }
            
            _loopCoroutine = null;
        }
    }
}
