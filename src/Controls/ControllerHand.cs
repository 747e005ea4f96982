/*
 * Names the two controller hands: Right comes first, Left second.
 */
namespace SBGVR.Controls
{
    internal enum ControllerHand
    {
        Right,
        Left
    }
}
