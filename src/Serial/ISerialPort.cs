/*
 * Puts the serial port behind ISerialPort, and SerialPortDriver implements it by forwarding each
 * call to a System.IO.Ports.SerialPort set up from SerialDeviceOptions in the constructor. The
 * port starts closed, so Open must come before Read or Write, and with the configured ReadTimeout
 * a Read that gets no data throws TimeoutException.
 */
using System;
using System.IO.Ports;

namespace Evtebex.Serial
{
    internal interface ISerialPort : IDisposable
    {
        bool IsOpen();
        void Open();
        void Close();
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
    }

    internal sealed class SerialPortDriver : ISerialPort
    {
        private readonly SerialPort port;

        /// <summary>
        /// Options are applied as given; SerialPort throws on values it rejects, such as
        /// StopBits.None.
        /// </summary>
        internal SerialPortDriver(Evtebex.CardReader.SerialDeviceOptions options)
        {
            port = new SerialPort(options.PortName, options.BaudRate, options.Parity,
                options.DataBits, options.StopBits)
            {
                Handshake = options.Handshake,
                ReadTimeout = options.ReadTimeout,
                WriteTimeout = options.WriteTimeout,
                RtsEnable = options.RtsEnable,
                DtrEnable = options.DtrEnable
            };
        }

        public bool IsOpen()
        {
            return port.IsOpen;
        }

        public void Open()
        {
            port.Open();
        }

        public void Close()
        {
            port.Close();
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return port.Read(buffer, offset, count);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            port.Write(buffer, offset, count);
        }

        public void Dispose()
        {
            port.Dispose();
        }
    }
}
