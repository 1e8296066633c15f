/*
 * Provides listener lists that can change while they are being raised: IListenerEvent is the
 * public add and remove surface, ListenerEvent<T> implements it for one-argument events, and
 * ActionEvent does the same for events without arguments. Both apply changes to a List under a
 * lock and then publish a fresh array snapshot, which Raise reads without locking. A listener that
 * throws is reported to the optional error handler and the remaining listeners still run.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Evtebex.CardReader
{
    public interface IListenerEvent<T>
    {
        void AddListener(Action<T> listener);
        void RemoveListener(Action<T> listener);
        void RemoveAllListeners();
    }
}

namespace Evtebex.Serial
{
    /// <summary>
    /// Implements the public interface while staying internal, so outside code can subscribe and
    /// unsubscribe but only this assembly can raise or set the error handler.
    /// </summary>
    internal sealed class ListenerEvent<T> : Evtebex.CardReader.IListenerEvent<T>
    {
        private readonly object _syncRoot = new object();
        private readonly List<Action<T>> _listeners = new List<Action<T>>();
        /// <summary>
        /// Replaced on every change and never modified in place; Raise reads it with Volatile.Read,
        /// so a listener added or removed during a raise takes effect on the next one.
        /// </summary>
        private Action<T>[] _snapshot = Array.Empty<Action<T>>();
        /// <summary>
        /// Read and written without the lock; while it is null, listener exceptions are swallowed.
        /// </summary>
        private Action<Exception> _errorHandler;

        internal Action<Exception> GetErrorHandler()
        {
            return _errorHandler;
        }

        internal void SetErrorHandler(Action<Exception> handler)
        {
            _errorHandler = handler;
        }

        public void AddListener(Action<T> listener)
        {
            if (listener == null)
            {
                return;
            }

            lock (_syncRoot)
            {
                // List.Contains compares delegates by value, so a new delegate for the same method
                // and target counts as a duplicate and is ignored.
                if (_listeners.Contains(listener))
                {
                    return;
                }

                _listeners.Add(listener);
                Volatile.Write(ref _snapshot, _listeners.ToArray());
            }
        }

        public void RemoveListener(Action<T> listener)
        {
            if (listener == null)
            {
                return;
            }

            lock (_syncRoot)
            {
                // Removing a listener that is not present leaves the snapshot as it was.
                if (!_listeners.Remove(listener))
                {
                    return;
                }

                Volatile.Write(ref _snapshot, _listeners.ToArray());
            }
        }

        public void RemoveAllListeners()
        {
            lock (_syncRoot)
            {
                _listeners.Clear();
                Volatile.Write(ref _snapshot, Array.Empty<Action<T>>());
            }
        }

        internal void Raise(T value)
        {
            var snapshot = Volatile.Read(ref _snapshot);
            for (var i = 0; i < snapshot.Length; i++)
            {
                // Each call is isolated: an exception goes to the error handler, if one is set,
                // and the loop moves on to the next listener.
                try
                {
                    snapshot[i](value);
                }
                catch (Exception ex)
                {
                    var handler = GetErrorHandler();
                    if (handler != null)
                    {
                        handler(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Same effect as RemoveAllListeners.
        /// </summary>
        internal void ResetListeners()
        {
            RemoveAllListeners();
        }
    }

    /// <summary>
    /// Counterpart of ListenerEvent for events without arguments, named Subscribe, Unsubscribe and
    /// Clear; it keeps the same rules for null, duplicates and exceptions.
    /// </summary>
    internal sealed class ActionEvent
    {
        private readonly object _syncRoot = new object();
        private readonly List<Action> _listeners = new List<Action>();
        private Action[] _snapshot = Array.Empty<Action>();
        private Action<Exception> _errorHandler;

        internal Action<Exception> GetErrorHandler()
        {
            return _errorHandler;
        }

        internal void SetErrorHandler(Action<Exception> handler)
        {
            _errorHandler = handler;
        }

        internal void Subscribe(Action listener)
        {
            if (listener == null)
            {
                return;
            }

            lock (_syncRoot)
            {
                if (_listeners.Contains(listener))
                {
                    return;
                }

                _listeners.Add(listener);
                Volatile.Write(ref _snapshot, _listeners.ToArray());
            }
        }

        internal void Unsubscribe(Action listener)
        {
            if (listener == null)
            {
                return;
            }

            lock (_syncRoot)
            {
                if (!_listeners.Remove(listener))
                {
                    return;
                }

                Volatile.Write(ref _snapshot, _listeners.ToArray());
            }
        }

        internal void Raise()
        {
            var snapshot = Volatile.Read(ref _snapshot);
            for (var i = 0; i < snapshot.Length; i++)
            {
                try
                {
                    snapshot[i]();
                }
                catch (Exception ex)
                {
                    var handler = GetErrorHandler();
                    if (handler != null)
                    {
                        handler(ex);
                    }
                }
            }
        }

        internal void Clear()
        {
            lock (_syncRoot)
            {
                _listeners.Clear();
                Volatile.Write(ref _snapshot, Array.Empty<Action>());
            }
        }
    }
}
