/*
 * Immutable result of one card read, holding the detected card type, the raw type byte it was
 * derived from and the card number text; only code in the same assembly can create one.
 */
using System;

namespace Evtebex.CardReader
{
    public sealed class CardInfo
    {
        private readonly string cardNumber;
        private readonly CardType cardType;
        private readonly byte cardTypeCode;

        /// <summary>
        /// A null or empty number throws ArgumentException, so every instance carries a non-empty
        /// CardNumber; the type and its code are stored as given, with no check that they agree.
        /// </summary>
        internal CardInfo(CardType cardType, byte cardTypeCode, string cardNumber)
        {
            if (string.IsNullOrEmpty(cardNumber))
            {
                throw new ArgumentException("CardNumber 不能为空。", "cardNumber");
            }
            this.cardType = cardType;
            this.cardTypeCode = cardTypeCode;
            this.cardNumber = cardNumber;
        }

        public CardType CardType
        {
            get
            {
                return cardType;
            }
        }

        public byte CardTypeCode
        {
            get
            {
                return cardTypeCode;
            }
        }

        public string CardNumber
        {
            get
            {
                return cardNumber;
            }
        }
    }
}
