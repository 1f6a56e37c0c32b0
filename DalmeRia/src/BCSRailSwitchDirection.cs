/*
 * Switch direction, Left or Right, with Left as the zero default.
 */
namespace DalmeRia
{
    public enum BCSRailSwitchDirection
    {
        Left,
        Right
    }
}
