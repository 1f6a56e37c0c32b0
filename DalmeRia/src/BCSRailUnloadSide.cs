/*
 * Unload side, Left or Right, with Left as the zero default.
 */
namespace DalmeRia
{
    public enum BCSRailUnloadSide
    {
        Left,
        Right
    }
}
