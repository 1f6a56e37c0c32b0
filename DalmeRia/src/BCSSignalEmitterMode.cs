/*
 * Five emitter modes named for train events, with TrainOnSensor as zero.
 */
namespace DalmeRia
{
    public enum BCSSignalEmitterMode
    {
        TrainOnSensor,
        TrainEntered,
        TrainExited,
        TrainStopped,
        TrainMoving
    }
}
