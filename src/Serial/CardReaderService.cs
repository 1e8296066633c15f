/*
 * Turns a SerialDevice into a card reader. It listens to the device's events, feeds received bytes
 * through a CardFrameParser while the reader is open, converts each frame to CardInfo, and
 * re-raises connection, state, card and error events on its own channels. isOpen gates data,
 * disconnect and error handling, so traffic that arrives while the reader is closed is ignored,
 * while connect and state events always pass through. The parser is replaced on every open, close,
 * disconnect and dispose, so a partial frame never joins bytes from another session.
 */
using System;
using System.Collections.Generic;
using Evtebex.CardReader;

namespace Evtebex.Serial
{
    internal sealed class CardReaderService : IDisposable
    {
        private readonly SerialDevice serialDevice;
        private bool isOpen;
        private bool isDisposed;
        private readonly object syncRoot = new object();
        /// <summary>
        /// Guards the parser reference. Every use is nested inside syncRoot, so the two locks are
        /// always taken in the same order.
        /// </summary>
        private readonly object parserLock = new object();
        private CardFrameParser parser = new CardFrameParser();
        private readonly ActionEvent connectedEvent = new ActionEvent();
        private readonly ActionEvent disconnectedEvent = new ActionEvent();
        private readonly ListenerEvent<SerialDeviceState> stateChangedEvent = new ListenerEvent<SerialDeviceState>();
        private readonly ListenerEvent<CardReceivedEventArgs> cardReceivedEvent = new ListenerEvent<CardReceivedEventArgs>();
        private readonly ListenerEvent<CardReaderErrorEventArgs> errorEvent = new ListenerEvent<CardReaderErrorEventArgs>();

        internal CardReaderService(SerialDeviceOptions options) : this(options, new SerialDevice(options))
        {
        }

        /// <summary>
        /// Subscribes to all five device events at once, so events can arrive before OpenReader is
        /// called; only data, disconnect and error events are filtered by isOpen.
        /// </summary>
        internal CardReaderService(SerialDeviceOptions options, SerialDevice serialDevice)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            this.serialDevice = serialDevice ?? throw new ArgumentNullException("serialDevice");
            this.serialDevice.OnConnected.AddListener(new Action<SerialConnectionEventArgs>(OnDeviceConnected));
            this.serialDevice.OnDisconnected.AddListener(new Action<SerialConnectionEventArgs>(OnDeviceDisconnected));
            this.serialDevice.OnStateChanged.AddListener(new Action<SerialStateChangedEventArgs>(OnDeviceStateChanged));
            this.serialDevice.OnDataReceived.AddListener(new Action<SerialDataReceivedEventArgs>(OnDeviceDataReceived));
            this.serialDevice.OnError.AddListener(new Action<SerialErrorEventArgs>(OnDeviceError));
            ConfigureErrorHandlers();
        }

        /// <summary>
        /// Marks the service disposed under the lock first, so concurrent callbacks see the flag
        /// and return; it then unsubscribes, stops and disposes the device and clears every
        /// channel. Delegates built from the same instance method compare equal, so the new
        /// delegates passed to RemoveListener match the ones added in the constructor.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                if (isDisposed)
                {
                    return;
                }
                isDisposed = true;
                isOpen = false;
                ResetParser();
            }
            serialDevice.OnConnected.RemoveListener(new Action<SerialConnectionEventArgs>(OnDeviceConnected));
            serialDevice.OnDisconnected.RemoveListener(new Action<SerialConnectionEventArgs>(OnDeviceDisconnected));
            serialDevice.OnStateChanged.RemoveListener(new Action<SerialStateChangedEventArgs>(OnDeviceStateChanged));
            serialDevice.OnDataReceived.RemoveListener(new Action<SerialDataReceivedEventArgs>(OnDeviceDataReceived));
            serialDevice.OnError.RemoveListener(new Action<SerialErrorEventArgs>(OnDeviceError));
            serialDevice.Stop();
            serialDevice.Dispose();
            ConnectHandlers().Clear();
            DisconnectHandlers().Clear();
            StateChannel().ResetListeners();
            CardChannel().ResetListeners();
            ErrorChannel().ResetListeners();
        }

        /// <summary>
        /// Throws ObjectDisposedException after Dispose. Stop runs outside the lock because it may
        /// wait for the worker thread, whose callbacks take the same lock.
        /// </summary>
        internal void CloseReader()
        {
            lock (syncRoot)
            {
                ThrowIfDisposed();
                isOpen = false;
                ResetParser();
            }
            serialDevice.Stop();
        }

        /// <summary>
        /// Does nothing if the reader is already open. isOpen is set before Start so the first
        /// received data is not discarded, and it is reset if Start throws, so a failed open can be
        /// retried.
        /// </summary>
        internal void OpenReader()
        {
            try
            {
                lock (syncRoot)
                {
                    ThrowIfDisposed();
                    if (isOpen)
                    {
                        return;
                    }
                    ResetParser();
                    isOpen = true;
                }
                serialDevice.Start();
            }
            catch
            {
                lock (syncRoot)
                {
                    isOpen = false;
                }
                throw;
            }
        }

        /// <summary>
        /// The dispatcher is handed to the device, so it decides where the device events that drive
        /// this service run.
        /// </summary>
        internal void SetCallbackDispatcher(Action<Action> dispatcher)
        {
            lock (syncRoot)
            {
                ThrowIfDisposed();
                serialDevice.CallbackDispatcher = dispatcher;
            }
        }

        /// <summary>
        /// True only while the service is not disposed and the device is in the Connected state.
        /// </summary>
        internal bool IsActive()
        {
            if (isDisposed)
            {
                return false;
            }
            return serialDevice.IsConnected;
        }

        internal ActionEvent ConnectHandlers()
        {
            return connectedEvent;
        }

        internal ActionEvent DisconnectHandlers()
        {
            return disconnectedEvent;
        }

        internal ListenerEvent<SerialDeviceState> StateChannel()
        {
            return stateChangedEvent;
        }

        internal ListenerEvent<CardReceivedEventArgs> CardChannel()
        {
            return cardReceivedEvent;
        }

        internal ListenerEvent<CardReaderErrorEventArgs> ErrorChannel()
        {
            return errorEvent;
        }

        private void OnDeviceConnected(SerialConnectionEventArgs args)
        {
            ConnectHandlers().Raise();
        }

        private void OnDeviceStateChanged(SerialStateChangedEventArgs args)
        {
            StateChannel().Raise(args.CurrentState);
        }

        /// <summary>
        /// Parsing runs under both locks, so a concurrent ResetParser cannot swap the parser
        /// mid-call; card events are raised after the locks are released. Any exception thrown in
        /// this block, including one while building CardInfo, goes to the error channel as a
        /// CardReaderException.
        /// </summary>
        private void OnDeviceDataReceived(SerialDataReceivedEventArgs args)
        {
            try
            {
                IReadOnlyList<CardFrame> frames;
                lock (syncRoot)
                {
                    if (isDisposed || !isOpen)
                    {
                        return;
                    }
                    lock (parserLock)
                    {
                        frames = parser.Parse(args.Data, 0, args.Data.Length);
                    }
                }
                for (int i = 0; i < frames.Count; i++)
                {
                    CardChannel().Raise(new CardReceivedEventArgs(ToCardInfo(frames[i])));
                }
            }
            catch (Exception ex)
            {
                ReportError(new CardReaderException("Protocol Parser 处理串口数据失败。", ex));
            }
        }

        /// <summary>
        /// A disconnect while closed is ignored; otherwise the parser is reset before listeners are
        /// told.
        /// </summary>
        private void OnDeviceDisconnected(SerialConnectionEventArgs args)
        {
            lock (syncRoot)
            {
                if (isDisposed || !isOpen)
                {
                    return;
                }
                ResetParser();
            }
            DisconnectHandlers().Raise();
        }

        /// <summary>
        /// Device errors are wrapped with their code, port name and message, and the original
        /// exception is kept as the inner exception.
        /// </summary>
        private void OnDeviceError(SerialErrorEventArgs args)
        {
            lock (syncRoot)
            {
                if (isDisposed || !isOpen)
                {
                    return;
                }
            }
            string message = string.Format("SerialDevice {0} 端口 {1} 操作失败：{2}", args.ErrorCode, args.PortName, args.Message);
            ReportError(new CardReaderException(message, args.Exception));
        }

        private void ConfigureErrorHandlers()
        {
            ConnectHandlers().SetErrorHandler(new Action<Exception>(OnListenerError));
            DisconnectHandlers().SetErrorHandler(new Action<Exception>(OnListenerError));
            StateChannel().SetErrorHandler(new Action<Exception>(OnListenerError));
            CardChannel().SetErrorHandler(new Action<Exception>(OnListenerError));
            // The error channel gets an empty handler instead of OnListenerError, so failures of
            // error listeners are not reported back into the same channel.
            ErrorChannel().SetErrorHandler(delegate
            {
            });
        }

        private void OnListenerError(Exception exception)
        {
            ReportError(new CardReaderException("CardReader 监听器执行失败。", exception));
        }

        private void ReportError(CardReaderException exception)
        {
            ErrorChannel().Raise(new CardReaderErrorEventArgs(exception));
        }

        private void ResetParser()
        {
            lock (parserLock)
            {
                parser = new CardFrameParser();
            }
        }

        private void ThrowIfDisposed()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException("CardReader");
            }
        }

        /// <summary>
        /// Reads the four payload bytes as a big-endian number padded to ten digits. Payload 00 00
        /// 01 02 gives "0000000258", and the largest, FF FF FF FF, gives "4294967295", which
        /// already fills all ten digits.
        /// </summary>
        private static CardInfo ToCardInfo(CardFrame frame)
        {
            return new CardInfo(frame.GetCardType(), frame.GetTypeCode(), SerialDataConverter.BytesToDecimalString(frame.GetPayload(), 10));
        }
    }
}
