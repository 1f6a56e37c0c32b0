/*
 * Four rail node sides, A through D, valued 0 to 3 in declaration order.
 */
namespace DalmeRia
{
    public enum BCSRailNodeSide
    {
        A,
        B,
        C,
        D
    }
}
