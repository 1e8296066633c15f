namespace Evtebex.CardReader
{
    /// <summary>
    /// 卡片类型。
    /// </summary>
    public enum CardType
    {
        /// <summary>
        /// 无法识别为已知类型。
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// EM4100/EM4102 系列 125kHz 只读卡，A1 指示符为 2。
        /// </summary>
        EM4100 = 2
    }
}
