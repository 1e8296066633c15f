namespace Evtebex.CardReader
{
    /// <summary>
    /// 串口设备状态。
    /// </summary>
    public enum SerialDeviceState
    {
        /// <summary>
        /// 设备已断开。
        /// </summary>
        Disconnected = 0,

        /// <summary>
        /// 设备正在连接。
        /// </summary>
        Connecting = 1,

        /// <summary>
        /// 设备已经连接。
        /// </summary>
        Connected = 2,

        /// <summary>
        /// 设备正在重连。
        /// </summary>
        Reconnecting = 3,

        /// <summary>
        /// 设备正在关闭。
        /// </summary>
        Closing = 4,

        /// <summary>
        /// 设备已释放，后续无法再次连接。
        /// </summary>
        Disposed = 5
    }
}
