// Stand-in for the RSG promise library, written from BillingSocketWrapper's calls only:
// Resolve, Reject, the Then forms it chains and Done. A rejection, or an exception thrown in a
// Then callback, passes down the chain to Done's onRejected.
using System;

namespace RSG
{
    public interface IPromise
    {
        IPromise Then(Func<IPromise> onResolved);
        IPromise<TNext> Then<TNext>(Func<IPromise<TNext>> onResolved);
        void Done(Action onResolved, Action<Exception> onRejected);
    }

    public interface IPromise<T>
    {
        IPromise Then(Func<T, IPromise> onResolved);
    }

    public class Promise<T> : IPromise<T>
    {
        private readonly object _lock = new object();
        private bool _settled;
        private T _value;
        private Exception _error;
        private Action<T> _onResolved;
        private Action<Exception> _onRejected;

        public void Resolve(T value)
        {
            Settle(value, null);
        }

        public void Reject(Exception ex)
        {
            Settle(default(T), ex);
        }

        private void Settle(T value, Exception ex)
        {
            Action<T> onResolved;
            Action<Exception> onRejected;
            lock (_lock)
            {
                if (_settled)
                {
                    throw new InvalidOperationException("The promise is already settled.");
                }
                _settled = true;
                _value = value;
                _error = ex;
                onResolved = _onResolved;
                onRejected = _onRejected;
                _onResolved = null;
                _onRejected = null;
            }

            if (ex == null)
            {
                onResolved?.Invoke(value);
            }
            else
            {
                onRejected?.Invoke(ex);
            }
        }

        // Calls one of the two once the promise settles; at once when it has already.
        internal void Listen(Action<T> onResolved, Action<Exception> onRejected)
        {
            lock (_lock)
            {
                if (!_settled)
                {
                    _onResolved += onResolved;
                    _onRejected += onRejected;
                    return;
                }
            }

            if (_error == null)
            {
                onResolved(_value);
            }
            else
            {
                onRejected(_error);
            }
        }

        // Runs step on resolution and settles next as the promise that step returns settles.
        internal void Chain<TNext>(Func<T, object> step, Promise<TNext> next)
        {
            // A callback's returned promise must be this stub's Promise<TNext>, because it is cast
            // before being listened on; RSG's Then works with any IPromise, chaining through the
            // interface.
            Listen(value =>
            {
                object result;
                try
                {
                    result = step(value);
                }
                catch (Exception ex)
                {
                    next.Reject(ex);
                    return;
                }
                ((Promise<TNext>)result).Listen(next.Resolve, next.Reject);
            }, next.Reject);
        }

        public IPromise Then(Func<T, IPromise> onResolved)
        {
            Promise next = new Promise();
            Chain(onResolved, next);
            return next;
        }
    }

    public class Promise : Promise<object>, IPromise
    {
        public void Resolve()
        {
            Resolve(null);
        }

        public IPromise Then(Func<IPromise> onResolved)
        {
            Promise next = new Promise();
            Chain(value => onResolved(), next);
            return next;
        }

        public IPromise<TNext> Then<TNext>(Func<IPromise<TNext>> onResolved)
        {
            Promise<TNext> next = new Promise<TNext>();
            Chain(value => onResolved(), next);
            return next;
        }

        public void Done(Action onResolved, Action<Exception> onRejected)
        {
            Listen(value => onResolved(), onRejected);
        }
    }
}
