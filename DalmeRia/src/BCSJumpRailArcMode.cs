/*
 * Arc choices for a jump rail: Auto plus four fixed shapes, with Auto as default.
 */
namespace DalmeRia
{
    public enum BCSJumpRailArcMode
    {
        Auto,
        Flat,
        JumpUp,
        JumpDown,
        Drop
    }
}
