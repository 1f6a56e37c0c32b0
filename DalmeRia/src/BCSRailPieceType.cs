/*
 * Rail piece kinds valued by declaration order, so Turn15 is 8 and Drawbridge 13; adding members
 * only at the end keeps earlier values unchanged.
 */
namespace DalmeRia
{
    public enum BCSRailPieceType
    {
        Platform,
        Straight,
        Slope26,
        Slope45,
        Turn45,
        Turn90,
        Crossroad,
        Control,
        Turn15,
        Turn30,
        Jump,
        Slope64,
        Speed,
        Drawbridge
    }
}
