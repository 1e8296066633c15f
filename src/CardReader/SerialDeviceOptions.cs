/*
 * Holds the serial port settings as public fields so Unity can serialize and edit them, and checks
 * them before use. CreateValidatedCopy builds a separate copy with the port name trimmed and then
 * runs Validate on that copy, so the original is never changed and later edits to it do not reach
 * the copy. Validate throws on the first setting that is out of range, naming that field.
 */
using System;
using System.IO.Ports;

namespace Evtebex.CardReader
{
    /// <summary>
    /// 串口设备配置。默认使用 9600-8-1 无奇偶校验。
    /// </summary>
    [Serializable]
    public sealed class SerialDeviceOptions
    {
        /// <summary>
        /// Has no default; Validate rejects null or blank, and CreateValidatedCopy trims it first,
        /// so " COM3 " becomes "COM3".
        /// </summary>
        public string PortName;
        public int BaudRate = 9600;
        public int DataBits = 8;
        public StopBits StopBits = StopBits.One;
        /// <summary>
        /// Parity and Handshake default to their zero value, which is None in System.IO.Ports.
        /// </summary>
        public Parity Parity;
        public Handshake Handshake;
        /// <summary>
        /// Both timeouts are in milliseconds and must lie in 1 to 60000.
        /// </summary>
        public int ReadTimeout = 100;
        public int WriteTimeout = 1000;
        public bool RtsEnable = true;
        public bool DtrEnable = true;
        public bool AutoReconnect = true;
        /// <summary>
        /// In milliseconds; Validate requires at least 100.
        /// </summary>
        public int ReconnectInterval = 1000;
        public int MaxPendingSendCount = 256;

        internal SerialDeviceOptions CreateValidatedCopy()
        {
            var copy = new SerialDeviceOptions
            {
                PortName = PortName == null ? null : PortName.Trim(),
                BaudRate = BaudRate,
                Parity = Parity,
                DataBits = DataBits,
                StopBits = StopBits,
                Handshake = Handshake,
                ReadTimeout = ReadTimeout,
                WriteTimeout = WriteTimeout,
                RtsEnable = RtsEnable,
                DtrEnable = DtrEnable,
                AutoReconnect = AutoReconnect,
                ReconnectInterval = ReconnectInterval,
                MaxPendingSendCount = MaxPendingSendCount
            };
            Validate(copy);
            return copy;
        }

        internal static void Validate(SerialDeviceOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            if (string.IsNullOrWhiteSpace(options.PortName))
            {
                throw new ArgumentException("PortName 不能为空。", "PortName");
            }

            if (options.BaudRate <= 0)
            {
                throw new ArgumentOutOfRangeException("BaudRate", "BaudRate 必须大于 0。");
            }

            // Accepts 5 to 8 inclusive, so the default 8 passes and 9 throws.
            if (options.DataBits < 5 || options.DataBits > 8)
            {
                throw new ArgumentOutOfRangeException("DataBits", "DataBits 必须在 5 到 8 之间。");
            }

            if (options.ReadTimeout <= 0 || options.ReadTimeout > 60000)
            {
                throw new ArgumentOutOfRangeException("ReadTimeout", "ReadTimeout 必须在 1 到 60000 毫秒之间。");
            }

            if (options.WriteTimeout <= 0 || options.WriteTimeout > 60000)
            {
                throw new ArgumentOutOfRangeException("WriteTimeout", "WriteTimeout 必须在 1 到 60000 毫秒之间。");
            }

            if (options.ReconnectInterval < 100)
            {
                throw new ArgumentOutOfRangeException("ReconnectInterval", "ReconnectInterval 不能小于 100 毫秒。");
            }

            if (options.MaxPendingSendCount <= 0)
            {
                throw new ArgumentOutOfRangeException("MaxPendingSendCount", "MaxPendingSendCount 必须大于 0。");
            }

            // Enum.IsDefined rejects values cast from integers outside the enum, e.g. (Parity)7.
            if (!Enum.IsDefined(typeof(Parity), (int)options.Parity))
            {
                throw new ArgumentOutOfRangeException("Parity", "Parity 不是有效的串口配置。");
            }

            // StopBits.None is a defined member but SerialPort does not accept it, so it is
            // rejected here as well.
            if (!Enum.IsDefined(typeof(StopBits), (int)options.StopBits) || options.StopBits == StopBits.None)
            {
                throw new ArgumentOutOfRangeException("StopBits", "StopBits 不是有效的串口配置。");
            }

            if (!Enum.IsDefined(typeof(Handshake), (int)options.Handshake))
            {
                throw new ArgumentOutOfRangeException("Handshake", "Handshake 不是有效的串口配置。");
            }
        }
    }
}
