/*
 * Static entry point that forwards opening, closing and event access to the current
 * CardReaderManager.Instance, so callers need no reference to the manager. Every member except
 * IsConnected goes through GetManager and throws InvalidOperationException when no instance
 * exists.
 */
using System;
using UnityEngine.Events;

namespace Evtebex.CardReader
{
    public static class CardReaderApi
    {
        /// <summary>
        /// Reports false instead of throwing when there is no manager, so it can be polled at any
        /// time.
        /// </summary>
        public static bool IsConnected
        {
            get
            {
                return CardReaderManager.Instance != null && CardReaderManager.Instance.IsConnected;
            }
        }

        public static void Open()
        {
            GetManager().OpenReader();
        }

        public static void Close()
        {
            GetManager().CloseReader();
        }

        /// <summary>
        /// Returns the manager's own UnityEvent, so listeners added here belong to the instance
        /// that is current at the time of the call.
        /// </summary>
        public static UnityEvent OnConnected
        {
            get
            {
                return GetManager().OnConnected;
            }
        }

        public static UnityEvent OnDisconnected
        {
            get
            {
                return GetManager().OnDisconnected;
            }
        }

        public static UnityEvent<SerialDeviceState> OnStateChanged
        {
            get
            {
                return GetManager().OnStateChanged;
            }
        }

        public static UnityEvent<CardInfo> OnCardReceived
        {
            get
            {
                return GetManager().OnCardReceived;
            }
        }

        public static UnityEvent<CardReaderErrorEventArgs> OnError
        {
            get
            {
                return GetManager().OnError;
            }
        }

        /// <summary>
        /// Single place where a missing manager becomes an exception.
        /// </summary>
        private static CardReaderManager GetManager()
        {
            CardReaderManager instance = CardReaderManager.Instance;
            if (instance == null)
            {
                throw new InvalidOperationException("当前没有 CardReaderManager 实例。");
            }
            return instance;
        }
    }
}
