/*
 * Runs one serial port on a background worker thread that opens the port, repeatedly flushes
 * queued writes and reads incoming bytes, and reopens the port after failures when AutoReconnect
 * is set. Public calls only change flags under syncRoot, queue data and signal wakeEvent; the
 * worker does all port I/O and reports progress through the connection, state, data and error
 * events. Each event is raised outside the lock, either directly on the raising thread or through
 * CallbackDispatcher when one is set. Start begins the worker; Stop and Dispose ask it to finish
 * and wait for it unless they are called from the worker itself.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Evtebex.Serial;

namespace Evtebex.CardReader
{
    public sealed class SerialDevice : IDisposable
    {
        private readonly SerialDeviceOptions options;
        private readonly Func<ISerialPort> adapterFactory;
        private readonly string deviceId;
        private SerialDeviceState state;
        private Thread workerThread;
        private bool stopRequested;
        private bool disposed;
        private bool wakeEventDisposed;
        /// <summary>
        /// Number of buffers waiting in sendQueue, kept beside the queue so TrySend can enforce
        /// MaxPendingSendCount without counting the queue.
        /// </summary>
        private int pendingSendCount;
        /// <summary>
        /// Code, exception type and message of the last reported error. An identical error right
        /// after it is not reported again until a successful open, Stop or Dispose clears this
        /// value.
        /// </summary>
        private string lastErrorSignature;
        /// <summary>
        /// When set, receives each event invocation as an Action and decides where it runs; when
        /// null, events run on the thread that raised them, usually the worker.
        /// </summary>
        private Action<Action> callbackDispatcher;
        private readonly object syncRoot = new object();
        private readonly ConcurrentQueue<byte[]> sendQueue = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Cuts a reconnect wait short; it is disposed at most once through DisposeWakeEvent,
        /// either by Dispose or by the exiting worker.
        /// </summary>
        private readonly AutoResetEvent wakeEvent = new AutoResetEvent(false);
        private readonly ListenerEvent<SerialConnectionEventArgs> connectedEvent = new ListenerEvent<SerialConnectionEventArgs>();
        private readonly ListenerEvent<SerialConnectionEventArgs> disconnectedEvent = new ListenerEvent<SerialConnectionEventArgs>();
        private readonly ListenerEvent<SerialStateChangedEventArgs> stateChangedEvent = new ListenerEvent<SerialStateChangedEventArgs>();
        private readonly ListenerEvent<SerialDataReceivedEventArgs> dataReceivedEvent = new ListenerEvent<SerialDataReceivedEventArgs>();
        private readonly ListenerEvent<SerialDataSentEventArgs> dataSentEvent = new ListenerEvent<SerialDataSentEventArgs>();
        private readonly ListenerEvent<SerialErrorEventArgs> errorEvent = new ListenerEvent<SerialErrorEventArgs>();

        public SerialDevice(SerialDeviceOptions options) : this(string.Empty, options)
        {
        }

        /// <summary>
        /// The id tags every event argument, and a null id becomes empty. Ports are created through
        /// CreateDriver, which builds a SerialPortDriver from the stored options.
        /// </summary>
        public SerialDevice(string deviceId, SerialDeviceOptions options)
        {
            this.deviceId = deviceId ?? string.Empty;
            // Stores the result of CreateValidatedCopy rather than the caller's object.
            this.options = (options ?? throw new ArgumentNullException("options")).CreateValidatedCopy();
            adapterFactory = new Func<ISerialPort>(CreateDriver);
            RegisterErrorHandlers();
        }

        /// <summary>
        /// Lets a caller supply the port factory, for example a substitute ISerialPort; the device
        /// id is then empty.
        /// </summary>
        internal SerialDevice(SerialDeviceOptions options, Func<ISerialPort> adapterFactory)
        {
            this.options = (options ?? throw new ArgumentNullException("options")).CreateValidatedCopy();
            this.adapterFactory = (adapterFactory ?? throw new ArgumentNullException("adapterFactory"));
            deviceId = string.Empty;
            RegisterErrorHandlers();
        }

        public SerialDeviceState State
        {
            get
            {
                lock (syncRoot)
                {
                    return state;
                }
            }
        }

        public bool IsConnected
        {
            get
            {
                return State == SerialDeviceState.Connected;
            }
        }

        public Action<Action> CallbackDispatcher
        {
            get
            {
                return callbackDispatcher;
            }
            set
            {
                callbackDispatcher = value;
            }
        }

        public IListenerEvent<SerialConnectionEventArgs> OnConnected
        {
            get
            {
                return connectedEvent;
            }
        }

        public IListenerEvent<SerialConnectionEventArgs> OnDisconnected
        {
            get
            {
                return disconnectedEvent;
            }
        }

        public IListenerEvent<SerialStateChangedEventArgs> OnStateChanged
        {
            get
            {
                return stateChangedEvent;
            }
        }

        public IListenerEvent<SerialDataReceivedEventArgs> OnDataReceived
        {
            get
            {
                return dataReceivedEvent;
            }
        }

        public IListenerEvent<SerialDataSentEventArgs> OnDataSent
        {
            get
            {
                return dataSentEvent;
            }
        }

        public IListenerEvent<SerialErrorEventArgs> OnError
        {
            get
            {
                return errorEvent;
            }
        }

        /// <summary>
        /// Does nothing while a worker exists, and a disposed device throws
        /// ObjectDisposedException. Clearing stopRequested lets a stopped device start again once
        /// its previous worker has finished and cleared workerThread.
        /// </summary>
        public void Start()
        {
            lock (syncRoot)
            {
                ThrowIfDisposed();
                if (workerThread != null)
                {
                    return;
                }
                stopRequested = false;
                workerThread = new Thread(new ThreadStart(RunWorker))
                {
                    IsBackground = true,
                    Name = "Evtebex.CardReader.SerialDevice"
                };
                workerThread.Start();
            }
        }

        public void Open()
        {
            Start();
        }

        /// <summary>
        /// Drops pending sends and moves the state to Closing, or straight to Disconnected when no
        /// worker runs; the worker then sets Disconnected as it exits. When called from a callback
        /// on the worker thread the Join is skipped, because a thread joining itself would block
        /// forever.
        /// </summary>
        public void Stop()
        {
            Thread thread;
            SerialStateChangedEventArgs stateChange;
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }
                stopRequested = true;
                ClearSendQueue();
                lastErrorSignature = null;
                thread = workerThread;
                if (thread == null)
                {
                    stateChange = ChangeState(SerialDeviceState.Disconnected);
                }
                else
                {
                    stateChange = ChangeState(SerialDeviceState.Closing);
                    // Wakes a worker that is waiting to reconnect, so it sees the stop at once
                    // instead of after ReconnectInterval.
                    wakeEvent.Set();
                }
            }
            RaiseStateChanged(stateChange);
            if (thread != Thread.CurrentThread)
            {
                thread?.Join();
            }
        }

        /// <summary>
        /// Queues a copy of data, so the caller may reuse its buffer. Returns false for null or
        /// empty data, after Stop or Dispose, before Start, or when MaxPendingSendCount buffers are
        /// already waiting. A true result means the data was queued, not written, and queued data
        /// is dropped when a connection ends or the device stops.
        /// </summary>
        public bool TrySend(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }
            byte[] item = (byte[])data.Clone();
            lock (syncRoot)
            {
                if (disposed || stopRequested || workerThread == null)
                {
                    return false;
                }
                if (Volatile.Read(ref pendingSendCount) >= options.MaxPendingSendCount)
                {
                    return false;
                }
                sendQueue.Enqueue(item);
                Interlocked.Increment(ref pendingSendCount);
                // Also ends a reconnect wait early, so data queued while disconnected triggers the
                // next open attempt right away.
                wakeEvent.Set();
            }
            return true;
        }

        public bool TrySendString(string text, System.Text.Encoding encoding = null)
        {
            // Null text returns false instead of throwing; a null encoding means UTF-8.
            return text != null && TrySend(SerialDataConverter.StringToBytes(text, encoding));
        }

        public bool TrySendHex(string hex)
        {
            byte[] data;
            // Malformed hex returns false and queues nothing.
            return SerialDataConverter.TryHexToBytes(hex, out data) && TrySend(data);
        }

        /// <summary>
        /// Works like Stop but is final: a later Start throws and the state ends as Disposed. With
        /// no worker, the wake event is released here. Otherwise it is released after Join, or by
        /// the worker's finally block when this is called on the worker thread itself.
        /// </summary>
        public void Dispose()
        {
            Thread thread;
            SerialStateChangedEventArgs stateChange;
            bool noWorker = false;
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                stopRequested = true;
                ClearSendQueue();
                lastErrorSignature = null;
                thread = workerThread;
                if (thread == null)
                {
                    stateChange = ChangeState(SerialDeviceState.Disposed);
                    noWorker = true;
                }
                else
                {
                    stateChange = ChangeState(SerialDeviceState.Closing);
                    wakeEvent.Set();
                }
            }
            RaiseStateChanged(stateChange);
            if (noWorker)
            {
                DisposeWakeEvent();
            }
            if (thread != Thread.CurrentThread)
            {
                thread?.Join();
                DisposeWakeEvent();
            }
        }

        /// <summary>
        /// Gives every event except errorEvent a handler that reports the exception it receives as
        /// ReceiveLoopFailed; errorEvent gets no handler here.
        /// </summary>
        private void RegisterErrorHandlers()
        {
            connectedEvent.SetErrorHandler(new Action<Exception>(OnConnectedListenerError));
            disconnectedEvent.SetErrorHandler(new Action<Exception>(OnDisconnectedListenerError));
            stateChangedEvent.SetErrorHandler(new Action<Exception>(OnStateChangedListenerError));
            dataReceivedEvent.SetErrorHandler(new Action<Exception>(OnDataReceivedListenerError));
            dataSentEvent.SetErrorHandler(new Action<Exception>(OnDataSentListenerError));
        }

        /// <summary>
        /// Worker body. Each pass of the outer loop makes one connection attempt, and a failed open
        /// reports OpenFailed and waits before the next pass. Once the port is open, the inner loop
        /// alternates between flushing the send queue and one Read until a stop or an I/O failure.
        /// Only a failure leads back to reconnecting; a stop ends the loop. The finally block
        /// always closes the port, empties the queue, clears workerThread and sets the final state.
        /// </summary>
        private void RunWorker()
        {
            ISerialPort adapter = null;
            bool connected = false;
            try
            {
                while (!IsStopping())
                {
                    SetState(SerialDeviceState.Connecting);
                    try
                    {
                        adapter = adapterFactory.Invoke();
                        adapter.Open();
                        lock (syncRoot)
                        {
                            lastErrorSignature = null;
                        }
                        connected = true;
                        SetState(SerialDeviceState.Connected);
                        // Connected is raised after the state change, so state listeners already
                        // see Connected.
                        Dispatch(new Action(RaiseConnected), true);
                    }
                    catch (Exception ex)
                    {
                        CloseAdapter(ref adapter);
                        ReportError(SerialPortErrorCode.OpenFailed, ex, true);
                        if (!WaitForReconnect())
                        {
                            break;
                        }
                        continue;
                    }
                    bool failed = false;
                    while (!IsStopping())
                    {
                        try
                        {
                            FlushSendQueue(adapter);
                        }
                        catch (Exception ex)
                        {
                            failed = true;
                            ReportError(SerialPortErrorCode.WriteFailed, ex, true);
                            break;
                        }
                        // A TimeoutException from Read counts as no data, and the loop goes back
                        // to flushing; any other exception ends the connection as ReadFailed.
                        // Received bytes are copied into an array of exactly count bytes before
                        // dispatch, because a dispatcher may run listeners later.
                        try
                        {
                            byte[] buffer = new byte[4096];
                            int count = adapter.Read(buffer, 0, buffer.Length);
                            if (count > 0)
                            {
                                byte[] dataCopy = new byte[count];
                                Buffer.BlockCopy(buffer, 0, dataCopy, 0, count);
                                Dispatch(() => dataReceivedEvent.Raise(new SerialDataReceivedEventArgs(deviceId, options.PortName, dataCopy)), true);
                            }
                        }
                        catch (TimeoutException)
                        {
                        }
                        catch (Exception ex)
                        {
                            failed = true;
                            ReportError(SerialPortErrorCode.ReadFailed, ex, true);
                            break;
                        }
                    }
                    // Once a connection ends for any reason, the port and any queued sends are
                    // discarded before Disconnected is raised.
                    CloseAdapter(ref adapter);
                    ResetSendQueue();
                    if (connected)
                    {
                        connected = false;
                        SetState(SerialDeviceState.Closing);
                        Dispatch(new Action(RaiseDisconnected), true);
                    }
                    // A clean exit from the inner loop means a stop was requested, so another pass
                    // starts only after a failure and only if WaitForReconnect allows it.
                    if (!failed || IsStopping() || !WaitForReconnect())
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reported as not recoverable because the worker is about to exit; ReportError
                // drops it if Stop or Dispose is already under way.
                ReportError(SerialPortErrorCode.ReceiveLoopFailed, ex, false);
                CloseAdapter(ref adapter);
                ResetSendQueue();
            }
            finally
            {
                CloseAdapter(ref adapter);
                ResetSendQueue();
                SerialStateChangedEventArgs stateChange;
                lock (syncRoot)
                {
                    workerThread = null;
                    // Clearing workerThread under the lock together with the final state lets a
                    // later Start create a new worker; the state is Disposed if Dispose ran and
                    // Disconnected otherwise.
                    stateChange = ChangeState(disposed ? SerialDeviceState.Disposed : SerialDeviceState.Disconnected);
                }
                RaiseStateChanged(stateChange);
                if (disposed)
                {
                    DisposeWakeEvent();
                }
            }
        }

        /// <summary>
        /// Returns false when stopping, or when AutoReconnect is off, in which case it also sets
        /// Disconnected. Otherwise it enters Reconnecting and waits up to ReconnectInterval.
        /// </summary>
        private bool WaitForReconnect()
        {
            if (IsStopping())
            {
                return false;
            }
            if (!options.AutoReconnect)
            {
                SetState(SerialDeviceState.Disconnected);
                return false;
            }
            SetState(SerialDeviceState.Reconnecting);
            // A wake signal, a stop or data sent, only cuts the wait short; only a stop ends the
            // reconnect.
            wakeEvent.WaitOne(options.ReconnectInterval);
            return !IsStopping();
        }

        /// <summary>
        /// Writes queued buffers in order and raises DataSent once per buffer, checking for a stop
        /// between items. The dequeue and the counter decrement happen together under the lock, so
        /// TrySend's limit check sees a consistent count, while the write itself runs outside the
        /// lock.
        /// </summary>
        private void FlushSendQueue(ISerialPort adapter)
        {
            while (!IsStopping())
            {
                byte[] item;
                lock (syncRoot)
                {
                    if (!sendQueue.TryDequeue(out item))
                    {
                        break;
                    }
                    Interlocked.Decrement(ref pendingSendCount);
                }
                adapter.Write(item, 0, item.Length);
                Dispatch(() => dataSentEvent.Raise(new SerialDataSentEventArgs(deviceId, options.PortName, item)), true);
            }
        }

        private bool IsStopping()
        {
            lock (syncRoot)
            {
                return stopRequested || disposed;
            }
        }

        private void SetState(SerialDeviceState newState)
        {
            SerialStateChangedEventArgs stateChange;
            lock (syncRoot)
            {
                stateChange = ChangeState(newState);
            }
            RaiseStateChanged(stateChange);
        }

        /// <summary>
        /// Must be called under syncRoot. Returns null when the state is unchanged, and
        /// RaiseStateChanged skips null, so no event repeats the same state; callers raise the
        /// returned args only after leaving the lock.
        /// </summary>
        private SerialStateChangedEventArgs ChangeState(SerialDeviceState newState)
        {
            if (state == newState)
            {
                return null;
            }
            SerialDeviceState previousState = state;
            state = newState;
            return new SerialStateChangedEventArgs(deviceId, options.PortName, previousState, newState);
        }

        private void RaiseStateChanged(SerialStateChangedEventArgs args)
        {
            if (args == null)
            {
                return;
            }
            Dispatch(() => stateChangedEvent.Raise(args), true);
        }

        /// <summary>
        /// Exceptions thrown by a listener or by the dispatcher itself are reported as
        /// ReceiveLoopFailed when reportErrors is true. Error events pass false, so a failing error
        /// listener never produces another error report.
        /// </summary>
        private void Dispatch(Action action, bool reportErrors)
        {
            try
            {
                Action<Action> dispatcher = CallbackDispatcher;
                if (dispatcher == null)
                {
                    InvokeSafely(action, reportErrors);
                    return;
                }
                dispatcher(() => InvokeSafely(action, reportErrors));
            }
            catch (Exception ex)
            {
                if (reportErrors)
                {
                    ReportError(SerialPortErrorCode.ReceiveLoopFailed, ex, true);
                }
            }
        }

        private void InvokeSafely(Action action, bool reportErrors)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                if (reportErrors)
                {
                    ReportError(SerialPortErrorCode.ReceiveLoopFailed, ex, true);
                }
            }
        }

        /// <summary>
        /// A null exception is replaced by a generic InvalidOperationException. Errors raised after
        /// Stop or Dispose, and an error identical to the previous one, are dropped; for example, a
        /// port that keeps failing to open with the same message reports OpenFailed once, not on
        /// every retry.
        /// </summary>
        private void ReportError(SerialPortErrorCode errorCode, Exception exception, bool recoverable)
        {
            if (exception == null)
            {
                exception = new InvalidOperationException("串口操作失败。");
            }
            string errorSignature = errorCode.ToString() + "|" + exception.GetType().FullName + "|" + exception.Message;
            lock (syncRoot)
            {
                if (disposed || stopRequested || string.Equals(lastErrorSignature, errorSignature, StringComparison.Ordinal))
                {
                    return;
                }
                lastErrorSignature = errorSignature;
            }
            SerialErrorEventArgs errorArgs = new SerialErrorEventArgs(deviceId, options.PortName, errorCode, exception.Message, exception, recoverable);
            Dispatch(() => errorEvent.Raise(errorArgs), false);
        }

        private void ResetSendQueue()
        {
            lock (syncRoot)
            {
                ClearSendQueue();
            }
        }

        /// <summary>
        /// Must run under syncRoot, which Stop, Dispose and ResetSendQueue hold, so TrySend cannot
        /// enqueue between draining the queue and zeroing the counter.
        /// </summary>
        private void ClearSendQueue()
        {
            while (sendQueue.TryDequeue(out var _))
            {
            }
            Interlocked.Exchange(ref pendingSendCount, 0);
        }

        /// <summary>
        /// Sets the caller's variable to null first, so later calls with the same variable do
        /// nothing; both the catch and the finally paths in RunWorker call this. Close and Dispose
        /// sit in separate try blocks, so a failing Close still leads to Dispose, and each failure
        /// is reported as CloseFailed.
        /// </summary>
        private void CloseAdapter(ref ISerialPort adapter)
        {
            if (adapter == null)
            {
                return;
            }
            ISerialPort current = adapter;
            adapter = null;
            try
            {
                if (current.IsOpen())
                {
                    current.Close();
                }
            }
            catch (Exception ex)
            {
                ReportError(SerialPortErrorCode.CloseFailed, ex, true);
            }
            try
            {
                current.Dispose();
            }
            catch (Exception ex)
            {
                ReportError(SerialPortErrorCode.CloseFailed, ex, true);
            }
        }

        /// <summary>
        /// Safe to call more than once, because both Dispose and the exiting worker can call it.
        /// </summary>
        private void DisposeWakeEvent()
        {
            lock (syncRoot)
            {
                if (wakeEventDisposed)
                {
                    return;
                }
                wakeEventDisposed = true;
                wakeEvent.Dispose();
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SerialDevice");
            }
        }

        private ISerialPort CreateDriver()
        {
            return new SerialPortDriver(options);
        }

        private void OnConnectedListenerError(Exception exception)
        {
            ReportError(SerialPortErrorCode.ReceiveLoopFailed, exception, true);
        }

        private void OnDisconnectedListenerError(Exception exception)
        {
            ReportError(SerialPortErrorCode.ReceiveLoopFailed, exception, true);
        }

        private void OnStateChangedListenerError(Exception exception)
        {
            ReportError(SerialPortErrorCode.ReceiveLoopFailed, exception, true);
        }

        private void OnDataReceivedListenerError(Exception exception)
        {
            ReportError(SerialPortErrorCode.ReceiveLoopFailed, exception, true);
        }

        private void OnDataSentListenerError(Exception exception)
        {
            ReportError(SerialPortErrorCode.ReceiveLoopFailed, exception, true);
        }

        private void RaiseConnected()
        {
            connectedEvent.Raise(new SerialConnectionEventArgs(deviceId, options.PortName, SerialDeviceState.Connected));
        }

        /// <summary>
        /// Disconnected arguments carry Closing, the state RunWorker sets just before raising this
        /// event.
        /// </summary>
        private void RaiseDisconnected()
        {
            disconnectedEvent.Raise(new SerialConnectionEventArgs(deviceId, options.PortName, SerialDeviceState.Closing));
        }
    }
}
