/*
 * Labels a frame's kind; CardFrameParser tags every frame Standard.
 */
namespace Evtebex.Serial
{
    internal enum FrameKind
    {
        Standard = 0,
        Extended = 1,
        Reserved = 2
    }
}
