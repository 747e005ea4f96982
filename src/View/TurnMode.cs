/*
 * Two turning choices: snap or smooth.
 */
namespace SBGVR.View
{
    internal enum TurnMode
    {
        Snap,
        Smooth
    }
}
