/*
 * Runs a CardReaderManager through SceneHost against a socat port pair from VirtualPort, and the
 * test writes reader frames into the port's other end. SceneHost records each state change and
 * event as a line and sends Update by hand. WaitFor moves a cursor past each match, so a run of
 * WaitFor calls also checks the order of events. Every test disposes its host at the end, because
 * a second manager made while one exists is destroyed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Evtebex.CardReader;
using UnityEngine;
using Xunit;

namespace Evtebex.CardReader.Tests
{
    /// <summary>
    /// The jobs CardReaderManager offers a scene, run against a virtual port. The manager is a
    /// singleton, so these tests run one at a time, as the tests of one class do.
    /// </summary>
    public class CardReaderManagerTests
    {
        [Fact]
        public void StartOpensTheReaderAndCardsArriveInUpdate()
        {
            var path = VirtualPort.NewPath();
            using (var port = new VirtualPort(path))
            using (var host = new SceneHost(path))
            {
                // Unity's loader sets the scene's serialized field before Start.
                typeof(CardReaderManager).GetField("openOnStart", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(host.Manager, true);
                host.GameObject.SendMessage("Start");
                // The state lines Connecting and Connected must come before the connected event,
                // in that order.
                host.WaitFor("Connecting");
                host.WaitFor("Connected");
                host.WaitFor("connected");
                Assert.True(CardReaderApi.IsConnected);

                port.Write(Frame(12345));
                // No Update is sent during this pause, so no card line may appear yet: cards reach
                // listeners only while Update runs inside WaitFor.
                Thread.Sleep(300);
                Assert.DoesNotContain(host.Events, e => e.Contains("card"));
                // 12345 is 0x00003039, sent as 00 00 30 39; it comes back as ten digits padded
                // with zeros, and type code 2 is named EM4100.
                host.WaitFor("card EM4100 2 0000012345");
            }
        }

        [Fact]
        public void FramesAreCutFromTheByteStream()
        {
            var path = VirtualPort.NewPath();
            using (var port = new VirtualPort(path))
            using (var host = new SceneHost(path))
            {
                CardReaderApi.Open();
                host.WaitFor("connected");

                var split = Frame(1);
                // The first four bytes arrive alone, with a pause before the other five, so the
                // reader must keep a partial frame across reads.
                port.Write(split[0], split[1], split[2], split[3]);
                Thread.Sleep(100);
                port.Write(split[4], split[5], split[6], split[7], split[8]);
                host.WaitFor("card EM4100 2 0000000001");

                var two = new byte[18];
                Frame(2).CopyTo(two, 0);
                // Two frames back to back in one write, the second at offset 9; 4294967295 is
                // 0xFFFFFFFF, the largest uint, and type 7 has no name, so it shows as Unknown.
                Frame(4294967295, 7).CopyTo(two, 9);
                port.Write(two);
                host.WaitFor("card EM4100 2 0000000002");
                host.WaitFor("card Unknown 7 4294967295");

                // Noise, then a false start whose 0x02 has no 0x03 eight bytes on, then a frame.
                var noisy = new byte[13];
                new byte[] { 0xFF, 0x03, 0x02, 0x02 }.CopyTo(noisy, 0);
                Frame(8).CopyTo(noisy, 4);
                port.Write(noisy);
                host.WaitFor("card EM4100 2 0000000008");
                // Exactly four cards (1, 2, 4294967295 and 8), so the noise bytes produced none.
                Assert.Equal(4, host.Events.FindAll(e => e.StartsWith("card")).Count);
            }
        }

        [Fact]
        public void CloseAndOpenAgainOnTheSameReader()
        {
            var path = VirtualPort.NewPath();
            using (var port = new VirtualPort(path))
            using (var host = new SceneHost(path))
            {
                CardReaderApi.Open();
                host.WaitFor("connected");

                CardReaderApi.Close();
                host.WaitFor("Closing");
                host.WaitFor("Disconnected");
                Assert.False(CardReaderApi.IsConnected);
                // List.Contains matches the whole string, case included, so the state line
                // Disconnected does not count; Close changes the state but raises no disconnected
                // event.
                Assert.DoesNotContain("disconnected", host.Events);

                CardReaderApi.Open();
                host.WaitFor("Connected");
                host.WaitFor("connected");
                port.Write(Frame(42));
                host.WaitFor("card EM4100 2 0000000042");
            }
        }

        [Fact]
        public void ReaderPluggedInAfterOpenIsReachedByRetrying()
        {
            var path = VirtualPort.NewPath();
            using (var host = new SceneHost(path))
            {
                CardReaderApi.Open();
                // The port does not exist yet, so opening fails with an error and the state goes
                // through Reconnecting back to Connecting, retrying every 100 ms as SceneHost
                // sets.
                host.WaitFor("error SerialDevice OpenFailed");
                host.WaitFor("Reconnecting");
                host.WaitFor("Connecting");
                Assert.False(CardReaderApi.IsConnected);

                using (var port = new VirtualPort(path))
                {
                    // Once the port pair exists, a later retry connects within WaitFor's 5
                    // seconds.
                    host.WaitFor("connected");
                    port.Write(Frame(7));
                    host.WaitFor("card EM4100 2 0000000007");
                }
            }
        }

        [Fact]
        public void ThrowingListenerIsLoggedAndLaterEventsArrive()
        {
            var path = VirtualPort.NewPath();
            var log = new StringWriter();
            var error = Console.Error;
            using (var port = new VirtualPort(path))
            using (var host = new SceneHost(path))
            {
                CardReaderApi.Open();
                host.WaitFor("connected");
                // This listener is added after SceneHost's, so the card line is recorded before it
                // throws.
                CardReaderApi.OnCardReceived.AddListener(card => throw new InvalidOperationException("listener failed " + card.CardNumber));
                // The stub's Debug.LogException writes to Console.Error, so capturing it shows
                // that each thrown exception was logged.
                Console.SetError(log);
                try
                {
                    port.Write(Frame(5));
                    host.WaitFor("card EM4100 2 0000000005");
                    port.Write(Frame(6));
                    host.WaitFor("card EM4100 2 0000000006");
                }
                finally
                {
                    // Restored in finally, so a failed wait doesn't leave the error stream
                    // captured.
                    Console.SetError(error);
                }
                Assert.Contains("listener failed 0000000005", log.ToString());
                Assert.Contains("listener failed 0000000006", log.ToString());
            }
        }

        [Fact]
        public void SettingsAreCheckedWhenOpeningAndFixedOnceStarted()
        {
            // A port name of one space is refused when Open is called, naming the field, and
            // nothing connects.
            using (var host = new SceneHost(" "))
            {
                var refused = Assert.Throws<ArgumentException>(() => CardReaderApi.Open());
                Assert.Equal("PortName", refused.ParamName);
                Assert.False(CardReaderApi.IsConnected);

                host.Manager.SerialOptions = new SerialDeviceOptions { PortName = VirtualPort.NewPath(), ReconnectInterval = 100 };
                // Open succeeds although no port exists at the new path; after that, replacing the
                // options throws.
                CardReaderApi.Open();
                Assert.Throws<InvalidOperationException>(() => host.Manager.SerialOptions = new SerialDeviceOptions { PortName = "COM2" });
            }
        }

        [Fact]
        public void OnlyOneManagerAndNoneAfterItIsDestroyed()
        {
            var host = new SceneHost(VirtualPort.NewPath());
            var second = new GameObject("Second").AddComponent<CardReaderManager>();
            // The stub's == treats a destroyed object as null, so the second manager was destroyed
            // during AddComponent, which runs only its Awake.
            Assert.True(second == null);
            Assert.Same(host.Manager, CardReaderManager.Instance);

            host.Dispose();
            Assert.Null(CardReaderManager.Instance);
            Assert.False(CardReaderApi.IsConnected);
            Assert.Throws<InvalidOperationException>(() => CardReaderApi.Open());
            // Even reading an event through CardReaderApi throws once no manager exists.
            Assert.Throws<InvalidOperationException>(() => CardReaderApi.OnCardReceived);
        }

        /// <summary>
        /// One frame as the reader sends it: 0x02, length, type, number big-endian, a fixed byte,
        /// 0x03.
        /// </summary>
        private static byte[] Frame(uint number, byte type = 2)
        {
            // Each cast keeps the low 8 bits, so 12345 gives 0x00, 0x00, 0x30, 0x39; the length
            // byte 0x09 is the whole frame's length.
            return new byte[] { 0x02, 0x09, type, (byte)(number >> 24), (byte)(number >> 16), (byte)(number >> 8), (byte)number, 0x00, 0x03 };
        }
    }
}
