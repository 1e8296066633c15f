/*
 * Event payload carrying one CardReaderException; the constructor rejects null, so a listener
 * always gets a non-null Exception.
 */
using System;

namespace Evtebex.CardReader
{
    public sealed class CardReaderErrorEventArgs : EventArgs
    {
        private readonly CardReaderException exception;
        public CardReaderErrorEventArgs(CardReaderException exception)
        {
            this.exception = exception ?? throw new ArgumentNullException("exception");
        }

        public CardReaderException Exception
        {
            get
            {
                return exception;
            }
        }
    }
}
