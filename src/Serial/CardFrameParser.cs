/*
 * Reassembles fixed 9-byte card frames from a serial byte stream that may arrive in chunks of any
 * size. Parse appends each chunk to pending, then ExtractFrames repeatedly aligns to a start byte,
 * waits for nine bytes, checks the end byte and emits a CardFrame. A partial frame stays in
 * pending for the next call, so a frame split over two reads comes out of the second Parse.
 */
using System;
using System.Collections.Generic;

namespace Evtebex.Serial
{
    internal sealed class CardFrameParser
    {
        private readonly List<byte> pending = new List<byte>(FrameLength);

        internal const byte StartByte = 0x02;
        internal const byte EndByte = 0x03;
        internal const int FrameLength = 9;

        internal IReadOnlyList<CardFrame> Parse(byte[] buffer, int offset, int count)
        {
            ValidateRange(buffer, offset, count);
            for (var i = 0; i < count; i++)
            {
                pending.Add(buffer[offset + i]);
            }

            var frames = new List<CardFrame>();
            ExtractFrames(frames);
            return frames;
        }

        void ExtractFrames(List<CardFrame> frames)
        {
            while (true)
            {
                AlignToStartByte();
                if (pending.Count < FrameLength)
                {
                    return;
                }

                // If byte 8 is not the end byte, the leading 0x02 was not a real frame start; only
                // that byte is dropped before rescanning, so a frame starting inside the rejected
                // span is still found.
                if (pending[FrameLength - 1] != EndByte)
                {
                    pending.RemoveAt(0);
                    continue;
                }

                // Passes byte 2 before byte 1, then bytes 3 to 7; e.g. 02 A B C D E F G 03 gives
                // the arguments B, A, C, D, E, F, G.
                frames.Add(new CardFrame(pending[2], pending[1], pending[3], pending[4], pending[5], pending[6],
                    pending[7], FrameKind.Standard));
                pending.RemoveRange(0, FrameLength);
            }
        }

        void AlignToStartByte()
        {
            // With no start byte at all, every pending byte is treated as noise and discarded.
            var start = pending.IndexOf(StartByte);
            if (start > 0)
            {
                pending.RemoveRange(0, start);
            }
            else if (start < 0)
            {
                pending.Clear();
            }
        }

        private static void ValidateRange(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            // Written as offset > Length - count so that offset + count cannot overflow; e.g. with
            // Length 10 and offset 8, count 3 throws and count 2 passes.
            if (offset < 0 || count < 0 || offset > buffer.Length - count)
            {
                throw new ArgumentOutOfRangeException();
            }
        }
    }

}
