/*
 * Three placement choices for the menu controls: below, left or right.
 */
namespace SBGVR.Hud
{
    internal enum MenuControlsSide
    {
        Below,
        Left,
        Right
    }
}
