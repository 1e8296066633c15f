/*
 * Exception type for card reader failures; the two-argument form keeps the underlying cause as
 * InnerException.
 */
using System;

namespace Evtebex.CardReader
{
    public class CardReaderException : Exception
    {
        public CardReaderException(string message) : base(message)
        {
        }

        public CardReaderException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
