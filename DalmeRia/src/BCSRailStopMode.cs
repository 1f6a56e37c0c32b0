/*
 * Stop modes: None, Both, or only SideA or only SideB; None is zero.
 */
namespace DalmeRia
{
    public enum BCSRailStopMode
    {
        None,
        Both,
        SideA,
        SideB
    }
}
