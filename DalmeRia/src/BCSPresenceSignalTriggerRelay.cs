/*
 * Forwards trigger enter and exit events from this object's collider to the nearest
 * BCSPresenceSignalEmitter on this object or a parent, passing itself so the emitter knows which
 * relay (and which m_type) fired. The emitter lookup is cached and retried on Awake, OnEnable and
 * every trigger event, so events are dropped only while no emitter can be found.
 */
using UnityEngine;

namespace DalmeRia
{
    public class BCSPresenceSignalTriggerRelay : MonoBehaviour
    {
        public BCSPresenceSignalTriggerType m_type = BCSPresenceSignalTriggerType.Zone;

        private BCSPresenceSignalEmitter _emitter;

        private void Awake()
        {
            ResolveEmitter();
        }

        private void OnEnable()
        {
            ResolveEmitter();
        }

        private void ResolveEmitter()
        {
            // The search runs only while nothing is cached, so a found emitter is kept even if the
            // hierarchy changes later.
            if (_emitter == null)
            {
                _emitter = GetComponentInParent<BCSPresenceSignalEmitter>();
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            ResolveEmitter();
            if (_emitter != null)
            {
                _emitter.OnPresenceTriggerEnter(this, other);
            }
        }

        private void OnTriggerExit(Collider other)
        {
            ResolveEmitter();
            if (_emitter != null)
            {
                _emitter.OnPresenceTriggerExit(this, other);
            }
        }
    }
}
