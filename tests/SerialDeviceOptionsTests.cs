/*
 * Checks that SerialDevice's constructor refuses bad options with an exception that names the
 * offending field.
 */
using System;
using System.IO.Ports;
using Evtebex.CardReader;
using Xunit;

namespace Evtebex.CardReader.Tests
{
    public class SerialDeviceOptionsTests
    {
        [Fact]
        public void InvalidOptionsAreRefusedNamingTheField()
        {
            var empty = Assert.Throws<ArgumentException>(() => new SerialDevice(new SerialDeviceOptions { PortName = "  " }));
            Assert.Equal("PortName", empty.ParamName);
            // 99 is refused and 100 is accepted, so 100 ms is the shortest reconnect interval.
            var interval = Assert.Throws<ArgumentOutOfRangeException>(() => new SerialDevice(new SerialDeviceOptions { PortName = "COM1", ReconnectInterval = 99 }));
            Assert.Equal("ReconnectInterval", interval.ParamName);
            var stopBits = Assert.Throws<ArgumentOutOfRangeException>(() => new SerialDevice(new SerialDeviceOptions { PortName = "COM1", StopBits = StopBits.None }));
            Assert.Equal("StopBits", stopBits.ParamName);
            new SerialDevice(new SerialDeviceOptions { PortName = "COM1", ReconnectInterval = 100 }).Dispose();
        }
    }
}
