/*
 * Relay kinds for a signal trigger, RailAttach or CartDetector, with RailAttach as zero.
 */
namespace DalmeRia
{
    public enum BCSSignalTriggerRelayType
    {
        RailAttach,
        CartDetector
    }
}
