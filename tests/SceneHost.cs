using System;
using System.Collections.Generic;
using System.Threading;
using Evtebex.CardReader;
using UnityEngine;
using Xunit;

namespace Evtebex.CardReader.Tests
{
    /// <summary>
    /// Plays Unity's part as the example does: a GameObject with a CardReaderManager, listeners added
    /// through CardReaderApi that record each event as a line, and Update sent by hand.
    /// </summary>
    internal sealed class SceneHost : IDisposable
    {
        private readonly int mainThread = Environment.CurrentManagedThreadId;
        private int cursor;

        public SceneHost(string portName)
        {
            GameObject = new GameObject("CardReader");
            Manager = GameObject.AddComponent<CardReaderManager>();
            Manager.SerialOptions = new SerialDeviceOptions { PortName = portName, RtsEnable = false, DtrEnable = false, ReconnectInterval = 100 };
            CardReaderApi.OnConnected.AddListener(() => Record("connected"));
            CardReaderApi.OnDisconnected.AddListener(() => Record("disconnected"));
            CardReaderApi.OnStateChanged.AddListener(state => Record(state.ToString()));
            CardReaderApi.OnCardReceived.AddListener(card => Record($"card {card.CardType} {card.CardTypeCode} {card.CardNumber}"));
            CardReaderApi.OnError.AddListener(args => Record("error " + args.Exception.Message));
        }

        public GameObject GameObject { get; }

        public CardReaderManager Manager { get; }

        public List<string> Events { get; } = new List<string>();

        /// <summary>
        /// Sends Update until an event starting with prefix is recorded after the last one waited
        /// for, so that successive waits also check the order; fails after 5 seconds.
        /// </summary>
        public void WaitFor(string prefix)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (true)
            {
                GameObject.SendMessage("Update");
                var index = Events.FindIndex(cursor, e => e.StartsWith(prefix, StringComparison.Ordinal));
                if (index >= 0)
                {
                    cursor = index + 1;
                    return;
                }
                Assert.True(DateTime.UtcNow < deadline, $"no '{prefix}' after event {cursor} in: {string.Join(", ", Events)}");
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(GameObject);
        }

        private void Record(string line)
        {
            Events.Add(Environment.CurrentManagedThreadId == mainThread ? line : "off the main thread: " + line);
        }
    }
}
