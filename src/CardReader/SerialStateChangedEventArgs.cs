/*
 * Immutable record of one device's move from PreviousState to CurrentState on a port, stamped in
 * UTC at construction. The constructor does not compare the two states, so an event can carry
 * equal values if a caller passes them.
 */
using System;

namespace Evtebex.CardReader
{
    public sealed class SerialStateChangedEventArgs : EventArgs
    {
        private readonly string _deviceId;
        private readonly string _portName;
        private readonly SerialDeviceState _pre, _cur;
        private readonly DateTime _ts;

        public string DeviceId { get { return _deviceId; } }
        public string PortName { get { return _portName; } }
        public SerialDeviceState PreviousState { get { return _pre; } }
        public SerialDeviceState CurrentState { get { return _cur; } }
        public DateTime Timestamp { get { return _ts; } }

        public SerialStateChangedEventArgs(string deviceId, string portName, SerialDeviceState previousState, SerialDeviceState currentState)
        {
            _deviceId = deviceId;
            _portName = portName;
            _pre = previousState;
            _cur = currentState;
            _ts = DateTime.UtcNow;
        }
    }
}
