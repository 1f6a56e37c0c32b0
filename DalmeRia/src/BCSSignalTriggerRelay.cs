/*
 * Forwards trigger enter and exit events from this object's collider to the nearest
 * BCSSignalEmitter on this object or its parents, passing itself so the emitter can tell relays
 * apart by m_type. The lookup is cached and retried on Awake, on OnEnable and on each trigger
 * event until an emitter is found.
 */
using UnityEngine;

namespace DalmeRia
{
    public class BCSSignalTriggerRelay : MonoBehaviour
    {
        public BCSSignalTriggerRelayType m_type;

        private BCSSignalEmitter _emitter;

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
            if (_emitter == null)
            {
                _emitter = GetComponentInParent<BCSSignalEmitter>();
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            ResolveEmitter();
            if (_emitter != null)
            {
                _emitter.OnRelayTriggerEnter(this, other);
            }
        }

        private void OnTriggerExit(Collider other)
        {
            ResolveEmitter();
            if (_emitter != null)
            {
                _emitter.OnRelayTriggerExit(this, other);
            }
        }
    }
}
