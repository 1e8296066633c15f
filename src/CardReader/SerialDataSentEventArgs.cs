/*
 * Same shape as SerialDataReceivedEventArgs but for bytes written to a port: the data is cloned at
 * construction so the caller may reuse its buffer, a null array becomes empty with Length 0, and
 * Timestamp is in UTC.
 */
using System;

namespace Evtebex.CardReader
{
    public sealed class SerialDataSentEventArgs : EventArgs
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

        public SerialDataSentEventArgs(string deviceId, string portName, byte[] data)
        {
            _deviceId = deviceId;
            _portName = portName;
            _data = data == null ? Array.Empty<byte>() : (byte[])data.Clone();
            _ts = DateTime.UtcNow;
        }
    }
}
