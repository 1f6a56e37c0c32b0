/*
 * Emitter contract: name, id, position, range, an active flag with its setter, and a net view.
 */
using UnityEngine;

namespace DalmeRia
{
    public interface IBCSSignalEmitterHost
    {
        string GetSignalName();
        string GetSignalEmitterId();
        Vector3 GetSignalPosition();
        float GetSignalRange();
        bool IsSignalEmitterActive();
        void SetSignalEmitterActive(bool active);
        ZNetView GetSignalNetView();
    }
}
