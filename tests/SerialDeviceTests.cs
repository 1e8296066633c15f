/*
 * Drives SerialDevice on its own, with no Unity host, against a socat port pair. The tests poll
 * with WaitUntil because the device connects and sends without the test calling it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Evtebex.CardReader;
using Xunit;

namespace Evtebex.CardReader.Tests
{
    public class SerialDeviceTests
    {
        [Fact]
        public void QueuedDataIsSentInOrderAndBadSendsAreRefused()
        {
            var path = VirtualPort.NewPath();
            var sent = new ConcurrentQueue<string>();
            using (var port = new VirtualPort(path))
            using (var device = new SerialDevice(Options(path)))
            {
                // Before Start, a send is refused; once started, sends are queued even while no
                // port is connected.
                Assert.False(device.TrySend(new byte[] { 0x01 }));
                // A concurrent queue, because the test polls the queue while the listener fills
                // it.
                device.OnDataSent.AddListener(args => sent.Enqueue(SerialDataConverter.BytesToHex(args.Data)));
                device.Start();
                WaitUntil(() => device.IsConnected);

                Assert.True(device.TrySend(new byte[] { 0x01, 0x02 }));
                Assert.True(device.TrySendString("hi"));
                Assert.True(device.TrySendHex("0A-1B"));
                // Sends reach the port in the order they were queued, the string as its ASCII
                // bytes 68 69.
                Assert.Equal(new byte[] { 0x01, 0x02, (byte)'h', (byte)'i', 0x0A, 0x1B }, port.Read(6));
                WaitUntil(() => sent.Count == 3);
                // One OnDataSent event for each send, formatted with the default space separator.
                Assert.Equal(new[] { "01 02", "68 69", "0A 1B" }, sent.ToArray());

                Assert.False(device.TrySend(new byte[0]));
                Assert.False(device.TrySend(null));
                Assert.False(device.TrySendHex("0A-"));
            }

            // No port ever exists at this path, so the sends stay queued; with MaxPendingSendCount
            // at 2, the third send is refused.
            var options = Options(VirtualPort.NewPath());
            options.MaxPendingSendCount = 2;
            using (var missing = new SerialDevice(options))
            {
                missing.Start();
                Assert.True(missing.TrySend(new byte[] { 0x01 }));
                Assert.True(missing.TrySend(new byte[] { 0x02 }));
                Assert.False(missing.TrySend(new byte[] { 0x03 }));
            }
        }

        [Fact]
        public void DataSentWhileReconnectingDoesNotEndTheReconnect()
        {
            var path = VirtualPort.NewPath();
            var errors = new ConcurrentQueue<SerialPortErrorCode>();
            using (var device = new SerialDevice(Options(path)))
            {
                device.OnError.AddListener(args => errors.Enqueue(args.ErrorCode));
                device.Start();
                WaitUntil(() => device.State == SerialDeviceState.Reconnecting);
                // One OpenFailed error, then the Reconnecting state.
                Assert.Equal(new[] { SerialPortErrorCode.OpenFailed }, errors.ToArray());
                Assert.True(device.TrySend(new byte[] { 0x55, 0xAA }));

                using (var port = new VirtualPort(path))
                {
                    WaitUntil(() => device.IsConnected);
                    // Bytes queued during the reconnect are written once a retry, at the 300 ms
                    // interval, finds the port.
                    Assert.Equal(new byte[] { 0x55, 0xAA }, port.Read(2));
                }
            }
        }

        private static SerialDeviceOptions Options(string path)
        {
            // RTS and DTR are off for the virtual port.
            return new SerialDeviceOptions { PortName = path, RtsEnable = false, DtrEnable = false, ReconnectInterval = 300 };
        }

        private static void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(10);
            }
        }
    }
}
