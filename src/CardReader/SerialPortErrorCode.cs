namespace Evtebex.CardReader
{
    /// <summary>
    /// 串口错误编码。
    /// </summary>
    public enum SerialPortErrorCode
    {
        /// <summary>
        /// 打开串口失败。
        /// </summary>
        OpenFailed = 0,

        /// <summary>
        /// 关闭串口失败。
        /// </summary>
        CloseFailed = 1,

        /// <summary>
        /// 读取串口数据失败。
        /// </summary>
        ReadFailed = 2,

        /// <summary>
        /// 写入串口数据失败。
        /// </summary>
        WriteFailed = 3,

        /// <summary>
        /// 重连失败。
        /// </summary>
        ReconnectFailed = 4,

        /// <summary>
        /// 接收循环发生异常。
        /// </summary>
        ReceiveLoopFailed = 5,

        /// <summary>
        /// 接收到无法处理的数据。
        /// </summary>
        InvalidData = 6,

        /// <summary>
        /// 发送队列已满。
        /// </summary>
        SendQueueFull = 7
    }
}
