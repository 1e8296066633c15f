/*
 * Immutable report of a serial error holding the device id and port name, an error code, a
 * message, the exception as passed in, and whether the caller marked it recoverable. All values
 * are stored without checks, and Timestamp records the UTC time of construction.
 */
using System;

namespace Evtebex.CardReader
{
    public sealed class SerialErrorEventArgs : EventArgs
    {
        private readonly string _deviceId;
        private readonly string _portName;
        private readonly SerialPortErrorCode _code;
        private readonly string _msg;
        private readonly Exception _ex;
        private readonly bool _rec;
        private readonly DateTime _ts;

        public string DeviceId { get { return _deviceId; } }
        public string PortName { get { return _portName; } }
        public SerialPortErrorCode ErrorCode { get { return _code; } }
        public string Message { get { return _msg; } }
        public Exception Exception { get { return _ex; } }
        public bool IsRecoverable { get { return _rec; } }
        public DateTime Timestamp { get { return _ts; } }

        public SerialErrorEventArgs(string deviceId, string portName, SerialPortErrorCode errorCode, string message, Exception exception, bool isRecoverable)
        {
            _deviceId = deviceId;
            _portName = portName;
            _code = errorCode;
            _msg = message;
            _ex = exception;
            _rec = isRecoverable;
            _ts = DateTime.UtcNow;
        }
    }
}
