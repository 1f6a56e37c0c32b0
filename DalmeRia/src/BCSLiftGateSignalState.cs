/*
 * Lift gate signal state, Closed or Open; Closed is the zero default.
 */
namespace DalmeRia
{
    public enum BCSLiftGateSignalState
    {
        Closed,
        Open
    }
}
