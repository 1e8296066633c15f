/*
 * Holds the fields of one decoded reader frame: type code, status byte, four payload bytes, an
 * extra byte and the frame kind. The card type is derived once, in the constructor, from the type
 * code.
 */
using Evtebex.CardReader;

namespace Evtebex.Serial
{
    /// <summary>
    /// One decoded frame from the reader. Only type code 2 maps to EM4100; every other code is
    /// Unknown.
    /// </summary>
    internal sealed class CardFrame
    {
        private readonly byte[] payload;
        private readonly byte typeCode;
        private readonly CardType cardType;
        private readonly byte statusCode;
        private readonly byte extraCode;
        private readonly FrameKind frameKind;

        /// <summary>
        /// The payload bytes are kept in the order payload0 to payload3, which BytesToDecimalString
        /// later reads from most to least significant.
        /// </summary>
        public CardFrame(byte typeCode, byte statusCode, byte payload0, byte payload1, byte payload2, byte payload3, byte extraCode, FrameKind frameKind)
        {
            this.typeCode = typeCode;
            cardType = (typeCode == 2) ? CardType.EM4100 : CardType.Unknown;
            this.statusCode = statusCode;
            payload = new byte[]
            {
                payload0,
                payload1,
                payload2,
                payload3
            };
            this.extraCode = extraCode;
            this.frameKind = frameKind;
        }

        public byte GetTypeCode()
        {
            return typeCode;
        }

        public CardType GetCardType()
        {
            return cardType;
        }

        /// <summary>
        /// Returns a new copy on each call, so callers cannot change the stored payload.
        /// </summary>
        public byte[] GetPayload()
        {
            return (byte[])payload.Clone();
        }

        public byte GetStatusCode()
        {
            return statusCode;
        }

        public byte GetExtraCode()
        {
            return extraCode;
        }

        public FrameKind GetFrameKind()
        {
            return frameKind;
        }
    }
}
