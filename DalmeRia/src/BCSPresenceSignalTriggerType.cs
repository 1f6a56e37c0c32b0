/*
 * Trigger type with the same two members, in the same order, as the presence shape.
 */
namespace DalmeRia
{
    public enum BCSPresenceSignalTriggerType
    {
        Zone,
        Directional
    }
}
