/*
 * Who a presence signal targets: Players, Monsters, Tamed or Everything, with Players as zero.
 */
namespace DalmeRia
{
    public enum BCSPresenceSignalTarget
    {
        Players,
        Monsters,
        Tamed,
        Everything
    }
}
