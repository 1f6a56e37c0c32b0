/*
 * Presence signal shape, Zone or Directional, the same members as the trigger type enum.
 */
namespace DalmeRia
{
    public enum BCSPresenceSignalShape
    {
        Zone,
        Directional
    }
}
