using System;
using System.Collections.Generic;
using UnityEngine;

namespace GALMEZA.Dispatcher
{
    // Simple implementation of a class that exposes the ability to dispatch
    // calls from any thread. The dispatcher will queue the actions and
    // execute them in order when the queue is processed on the main thread.
    // An instance can be consumed statically. Calls to Invoke are internally
    // synchronized. It can be used as a simple convienence method for executing functions
    // synchronously on the main thread from any other thread.
    public class Dispatcher : IDispatcher
    {
        private List<Action> _pending;
        private static Dispatcher _instance;

        public static Dispatcher Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Dispatcher();
                }

                return _instance;
            }
        }

        private Dispatcher()
        {
            _pending = new List<Action>();
        }

        public void Invoke(Action action)
        {
            lock (_pending)
            {
                _pending.Add(action);
            }
        }

        public void InvokePending()
        {
            Action[] actions;
            lock (_pending)
            {
                // Copying and clearing under the lock, then running outside it, lets an action
                // call Invoke without blocking. Actions queued that way wait for the next
                // InvokePending call.
                actions = _pending.ToArray();
                _pending.Clear();
            }

            foreach (var action in actions)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }
    }
}
