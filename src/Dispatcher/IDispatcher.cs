/*
 * Hands an action to an implementation that decides where and when it runs.
 */
namespace GALMEZA.Dispatcher
{
    using System;
    public interface IDispatcher
    {
        void Invoke(Action action);
    }
}
