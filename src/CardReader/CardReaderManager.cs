/*
 * Hosts one card reader service in the scene and turns its callbacks, which may arrive on any
 * thread, into UnityEvents raised from Update on the main thread. OpenReader builds the service on
 * first use from serialOptions and subscribes five handlers, each of which wraps its event in a
 * closure and hands it to Enqueue. Every open, close and shutdown increments lifecycleGeneration
 * and empties the queue under queueLock, so closures tagged with an older generation are refused
 * when queued and skipped when run. Shutdown, reached from quit or destroy, unsubscribes, closes
 * and disposes the service once, after which OpenReader returns without doing anything.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Evtebex.Serial;
using UnityEngine;
using UnityEngine.Events;

namespace Evtebex.CardReader
{
    /// <summary>
    /// 刷卡器管理器。
    /// </summary>
    public sealed class CardReaderManager : MonoBehaviour
    {
        /// <summary>
        /// The first manager to reach Awake; later copies destroy themselves, and OnDestroy clears
        /// this only while it still points to the object being destroyed.
        /// </summary>
        private static CardReaderManager instance;
        [SerializeField]
        private bool openOnStart;
        [SerializeField]
        private SerialDeviceOptions serialOptions = new SerialDeviceOptions { PortName = "COM1" };
        [SerializeField]
        private UnityEvent onConnected = new UnityEvent();
        [SerializeField]
        private UnityEvent onDisconnected = new UnityEvent();
        [SerializeField]
        private StateEvent onStateChanged = new StateEvent();
        [SerializeField]
        private CardEvent onCardReceived = new CardEvent();
        [SerializeField]
        private ErrorEvent onError = new ErrorEvent();

        /// <summary>
        /// Filled by Enqueue from callback threads and drained by Update; ConcurrentQueue handles
        /// both sides, while queueLock only orders enqueues against generation changes.
        /// </summary>
        private readonly ConcurrentQueue<Action> mainThreadQueue = new ConcurrentQueue<Action>();
        private readonly object queueLock = new object();
        private CardReaderService cardReader;
        /// <summary>
        /// Set once and never cleared; it turns the public methods and Update into no-ops, and a
        /// rejected duplicate sets it too.
        /// </summary>
        private bool isShuttingDown;
        /// <summary>
        /// True from the start of an OpenReader call until CloseReader or Shutdown, and reset if
        /// opening throws.
        /// </summary>
        private bool isStarted;
        /// <summary>
        /// Becomes true when the service is first created and stays true, which locks
        /// SerialOptions.
        /// </summary>
        private bool hasStarted;
        /// <summary>
        /// Closures remember the value they were queued under; e.g. a card read queued at
        /// generation 3 is dropped if CloseReader raises it to 4 before Update runs.
        /// </summary>
        private long lifecycleGeneration;

        public static CardReaderManager Instance { get { return instance; } }
        /// <summary>
        /// Gets or sets the serial options used while creating the card reader.
        /// Set this value before OpenReader.
        /// </summary>
        public SerialDeviceOptions SerialOptions
        {
            get { return serialOptions; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                // Options can change only before the first OpenReader, because the service is
                // built from this object.
                if (hasStarted || cardReader != null)
                {
                    throw new InvalidOperationException("启动后不能重新设置 SerialOptions。");
                }

                serialOptions = value;
            }
        }
        /// <summary>
        /// Gets a value indicating whether the underlying card reader is connected.
        /// </summary>
        public bool IsConnected { get { return !isShuttingDown && cardReader != null && cardReader.IsActive(); } }
        public UnityEvent OnConnected { get { return onConnected; } }
        public UnityEvent OnDisconnected { get { return onDisconnected; } }
        public UnityEvent<SerialDeviceState> OnStateChanged { get { return onStateChanged; } }
        public UnityEvent<CardInfo> OnCardReceived { get { return onCardReceived; } }
        public UnityEvent<CardReaderErrorEventArgs> OnError { get { return onError; } }

        /// <summary>
        /// Runs at the start of each play session, so a reference from the previous session does
        /// not survive when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetInstance()
        {
            instance = null;
        }

        private void Awake()
        {
            // Setting isShuttingDown first makes this duplicate's later Shutdown return at once,
            // so it never touches the surviving manager's reader or Instance.
            if (instance != null && instance != this)
            {
                Debug.LogWarning("场景中存在重复的 CardReaderManager，已拒绝后创建的实例。", this);
                isShuttingDown = true;
                enabled = false;
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            instance = this;
            // Falls back to the same COM1 default as the field initializer if the serialized field
            // is null.
            if (serialOptions == null)
            {
                serialOptions = new SerialDeviceOptions { PortName = "COM1" };
            }

            // Keeps the manager and its open port alive across scene loads.
            DontDestroyOnLoad(gameObject);
        }
        private void Start()
        {
            if (openOnStart)
            {
                OpenReader();
            }
        }
        public void OpenReader()
        {
            // Opening twice without a close in between, or after shutdown, does nothing.
            if (isShuttingDown || isStarted)
            {
                return;
            }

            var reader = cardReader;
            // The service is created and subscribed only once; an OpenReader after CloseReader
            // reuses it with the subscriptions it already has.
            if (reader == null)
            {
                reader = new CardReaderService(serialOptions);
                reader.ConnectHandlers().Subscribe(HandleConnected);
                reader.DisconnectHandlers().Subscribe(HandleDisconnected);
                reader.StateChannel().AddListener(HandleStateChanged);
                reader.CardChannel().AddListener(HandleCardReceived);
                reader.ErrorChannel().AddListener(HandleError);
                cardReader = reader;
                hasStarted = true;
            }

            // A new generation discards anything still queued from before this open, so stale
            // events from an earlier session are not delivered.
            lock (queueLock)
            {
                lifecycleGeneration++;
                ClearQueue();
            }

            // Set before opening so a failure can roll it back; the exception is then rethrown to
            // the caller.
            isStarted = true;
            try
            {
                reader.OpenReader();
            }
            catch
            {
                isStarted = false;
                if (cardReader == null)
                {
                    reader.Dispose();
                }

                throw;
            }
        }
        /// <summary>
        /// 请求关闭刷卡器。
        /// 关闭前已缓存的事件不会再进入主线程处理队列。
        /// </summary>
        public void CloseReader()
        {
            // Does nothing before the first open, when already closed, or after shutdown.
            if (isShuttingDown || !isStarted || cardReader == null)
            {
                return;
            }

            // Callbacks raised after this bump, including any the close itself triggers, carry the
            // new generation and still reach Update.
            lock (queueLock)
            {
                lifecycleGeneration++;
                ClearQueue();
            }

            isStarted = false;
            cardReader.CloseReader();
        }
        private void Update()
        {
            // After shutdown, anything left in the queue is dropped rather than run.
            if (isShuttingDown)
            {
                ClearQueue();
                return;
            }

            Action action;
            // isShuttingDown is checked again for each item because an action may destroy the
            // manager; a throwing action is logged and the loop goes on to the next.
            while (!isShuttingDown && mainThreadQueue.TryDequeue(out action))
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex, this);
                }
            }
        }
        private void OnApplicationQuit()
        {
            Shutdown();
        }
        private void OnDestroy()
        {
            Shutdown();
            if (instance == this)
            {
                instance = null;
            }
        }
        private void Shutdown()
        {
            // The flag is tested and set under the lock, so whichever of OnApplicationQuit and
            // OnDestroy comes second returns here.
            lock (queueLock)
            {
                if (isShuttingDown)
                {
                    return;
                }

                isShuttingDown = true;
                lifecycleGeneration++;
                ClearQueue();
            }

            // The field is cleared before closing, so IsConnected and the public methods already
            // see no reader.
            var reader = cardReader;
            cardReader = null;
            isStarted = false;
            if (reader != null)
            {
                // Handlers are removed before closing so callbacks fired by the close are not
                // forwarded; Dispose runs even when CloseReader throws, and that exception is
                // logged as a warning.
                Unsubscribe(reader);
                try
                {
                    reader.CloseReader();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("CardReader 断开时发生异常：" + ex.Message, this);
                }
                finally
                {
                    reader.Dispose();
                }
            }

            ClearQueue();
        }
        void Enqueue(Action action)
        {
            if (action == null)
            {
                return;
            }

            // Read before the lock and compared inside it: if an open, close or shutdown ran in
            // between, the event belongs to the earlier session and is dropped.
            var generation = Interlocked.Read(ref lifecycleGeneration);
            lock (queueLock)
            {
                if (isShuttingDown || generation != lifecycleGeneration)
                {
                    return;
                }

                mainThreadQueue.Enqueue(() =>
                {
                    // Checked again when Update runs the closure, so one that outlives a
                    // generation change is skipped instead of raising an event for a finished
                    // session.
                    if (!isShuttingDown && generation == Interlocked.Read(ref lifecycleGeneration))
                    {
                        action();
                    }
                });
            }
        }
        private void HandleConnected()
        {
            Enqueue(() => onConnected.Invoke());
        }
        private void HandleDisconnected()
        {
            Enqueue(() => onDisconnected.Invoke());
        }
        private void HandleStateChanged(SerialDeviceState state)
        {
            Enqueue(() => onStateChanged.Invoke(state));
        }
        private void HandleCardReceived(CardReceivedEventArgs args)
        {
            // Listeners receive only the CardInfo; args is captured and read later on the main
            // thread.
            Enqueue(() => onCardReceived.Invoke(args.CardInfo));
        }
        private void HandleError(CardReaderErrorEventArgs args)
        {
            Enqueue(() => onError.Invoke(args));
        }
        /// <summary>
        /// Each method group makes a new delegate, but delegates with the same target and method
        /// compare equal, so lists that match by equality, as ListenerEvent and ActionEvent do,
        /// remove the ones added in OpenReader.
        /// </summary>
        void Unsubscribe(CardReaderService reader)
        {
            reader.ConnectHandlers().Unsubscribe(HandleConnected);
            reader.DisconnectHandlers().Unsubscribe(HandleDisconnected);
            reader.StateChannel().RemoveListener(HandleStateChanged);
            reader.CardChannel().RemoveListener(HandleCardReceived);
            reader.ErrorChannel().RemoveListener(HandleError);
        }
        /// <summary>
        /// Discards every queued action without running it.
        /// </summary>
        private void ClearQueue()
        {
            Action action;
            while (mainThreadQueue.TryDequeue(out action))
            {
            }
        }
        /// <summary>
        /// Concrete non-generic subclasses let Unity serialize these events and show them in the
        /// inspector.
        /// </summary>
        [Serializable]
        private sealed class StateEvent : UnityEvent<SerialDeviceState>
        {
        }
        [Serializable]
        private sealed class CardEvent : UnityEvent<CardInfo>
        {
        }
        [Serializable]
        private sealed class ErrorEvent : UnityEvent<CardReaderErrorEventArgs>
        {
        }
    }
}
