/*
 * Immutable record of bytes read from a port, stamped with the UTC time of construction. The
 * constructor clones the input, so later reuse of the read buffer does not change the event, and a
 * null array becomes an empty one with Length 0.
 */
using System;

namespace Evtebex.CardReader
{
    public sealed class SerialDataReceivedEventArgs : EventArgs
    {
        private readonly string _deviceId;
        private readonly string _portName;
        private readonly byte[] _data;
        private readonly DateTime _ts;

        public string DeviceId { get { return _deviceId; } }
        public string PortName { get { return _portName; } }
        public byte[] Data { get { return _data; } }
        public int Length { get { return _data.Length; } }
        public DateTime Timestamp { get { return _ts; } }

        public SerialDataReceivedEventArgs(string deviceId, string portName, byte[] data)
        {
            _deviceId = deviceId;
            _portName = portName;
            _data = data == null ? Array.Empty<byte>() : (byte[])data.Clone();
            _ts = DateTime.UtcNow;
        }
    }
}
