/*
 * Receiver host contract: name, event duration, a check before applying state, default or event
 * state, and a visual refresh.
 */
namespace DalmeRia
{
    public interface IBCSSignalReceiverHost
    {
        string GetSignalName();
        float GetEventDuration();
        bool CanApplySignalState();
        void ApplyDefaultSignalState();
        void ApplyEventSignalState();
        void RefreshSignalVisuals();
        void OnSignalReceiverRuntimeChanged();
    }
}
