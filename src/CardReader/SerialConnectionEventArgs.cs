/*
 * Immutable record of a device connection event holding the device id, port name and state,
 * stamped with the UTC time of construction. Values are stored as given, so the id or port name
 * may be null.
 */
using System;

namespace Evtebex.CardReader
{
    public sealed class SerialConnectionEventArgs : EventArgs
    {
        private readonly string _deviceId;
        private readonly string _portName;
        private readonly SerialDeviceState _state;
        private readonly DateTime _ts;

        public string DeviceId { get { return _deviceId; } }
        public string PortName { get { return _portName; } }
        public SerialDeviceState State { get { return _state; } }
        public DateTime Timestamp { get { return _ts; } }

        public SerialConnectionEventArgs(string deviceId, string portName, SerialDeviceState state)
        {
            _deviceId = deviceId;
            _portName = portName;
            _state = state;
            _ts = DateTime.UtcNow;
        }
    }
}
