/*
 * Writes the cart, rail and signal registry counts to the Unity log on a repeating timer. The
 * interval has a 5-second floor.
 */
using UnityEngine;

namespace DalmeRia
{
    public class BCSDebugRegistryReporter : MonoBehaviour
    {
        public bool m_enableLogs = true;
        public float m_interval = 30f;

        private float _nextLogTime;

        private void Update()
        {
            if (!m_enableLogs)
            {
                return;
            }

            // _nextLogTime starts at 0, so the first enabled Update logs at once.
            if (Time.time < _nextLogTime)
            {
                return;
            }

            // The interval is floored at 5 seconds, so an m_interval of 2 still logs only every 5
            // seconds.
            _nextLogTime = Time.time + Mathf.Max(5f, m_interval);

            Debug.Log(
                "[BCS Registry Debug]" +
                " carts=" + BCSCartRegistry.GetCartCount() +
                " rawCarts=" + BCSCartRegistry.GetRawCartCount() +
                " rails=" + BCSRailRegistry.GetRailCount() +
                " rawRails=" + BCSRailRegistry.GetRawRailCount() +
                " signalEmitters=" + BCSSignalRegistry.GetEmitterCount() +
                " presenceEmitters=" + BCSSignalRegistry.GetPresenceEmitterCount() +
                " signalReceivers=" + BCSSignalRegistry.GetReceiverCount()
            );
        }
    }
}
