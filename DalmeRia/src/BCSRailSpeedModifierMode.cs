/*
 * Speed piece mode, Boost or Slow, with Boost as the zero default.
 */
namespace DalmeRia
{
    public enum BCSRailSpeedModifierMode
    {
        Boost,
        Slow
    }
}
