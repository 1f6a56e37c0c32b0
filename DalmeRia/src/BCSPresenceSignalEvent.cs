/*
 * Five presence events: Present, Entered, Exited, Stopped and Moving, with Present as zero.
 */
namespace DalmeRia
{
    public enum BCSPresenceSignalEvent
    {
        Present,
        Entered,
        Exited,
        Stopped,
        Moving
    }
}
