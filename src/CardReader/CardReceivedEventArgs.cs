/*
 * Event payload wrapping one CardInfo; a null argument throws ArgumentNullException, so CardInfo
 * is always set.
 */
using System;

namespace Evtebex.CardReader
{
    public sealed class CardReceivedEventArgs : EventArgs
    {
        private readonly CardInfo cardInfo;

        public CardReceivedEventArgs(CardInfo cardInfo)
        {
            this.cardInfo = cardInfo ?? throw new ArgumentNullException("cardInfo");
        }

        public CardInfo CardInfo
        {
            get
            {
                return cardInfo;
            }
        }
    }
}
