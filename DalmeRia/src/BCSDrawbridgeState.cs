/*
 * Drawbridge cycle: two resting states, with Raising and Lowering as the transitions between them.
 */
namespace DalmeRia
{
    public enum BCSDrawbridgeState
    {
        Lowered,
        Raising,
        Raised,
        Lowering
    }
}
