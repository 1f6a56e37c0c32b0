/*
 * Receiver contract: name, transform, net view, and start and stop requests that carry the signal
 * name and emitter id.
 */
using UnityEngine;

namespace DalmeRia
{
    public interface IBCSSignalReceiver
    {
        string GetSignalName();
        Transform GetSignalTransform();
        ZNetView GetSignalNetView();
        void RequestSignalStart(string signalName, string emitterId);
        void RequestSignalStop(string signalName, string emitterId);
    }
}
