/*
 * Turns a target's local rotation about an axis so that it follows the time of day. The angle is
 * the day fraction times 360 degrees, optionally negated, plus an offset, and the result is either
 * set directly or eased toward with Slerp.
 */
using UnityEngine;

namespace DalmeRia
{
    public class BrivovelDayCycleRotator : MonoBehaviour
    {
        public Transform m_target;

        public Vector3 m_rotationAxis = Vector3.up;
        public float m_angleOffset = 0f;
        public bool m_invert = false;
        public bool m_smoothRotation = true;
        public float m_smoothSpeed = 12f;

        private Quaternion _currentRotation;
        private bool _initialized;

        private void Awake()
        {
            if (m_target == null)
            {
                // With no target assigned, the object itself is rotated.
                m_target = transform;
            }

            if (m_target != null)
            {
                _currentRotation = m_target.localRotation;
            }

            // Awake sets this before any Update, so with smoothing on the first frame eases from
            // the target's starting rotation instead of snapping.
            _initialized = true;
        }

        private void Update()
        {
            ApplyRotation();
        }

        private void ApplyRotation()
        {
            if (m_target == null || EnvMan.instance == null)
            {
                return;
            }

            float dayFraction = EnvMan.instance.GetDayFraction();
            float angle = dayFraction * 360f;

            if (m_invert)
            {
                angle = -angle;
            }

            // For example, a day fraction of 0.25 gives 90 degrees; inverted that becomes -90, and
            // an offset of 10 makes it -80.
            angle += m_angleOffset;

            Quaternion targetRotation = Quaternion.AngleAxis(angle, GetSafeAxis(m_rotationAxis));

            if (!_initialized || !m_smoothRotation)
            {
                _currentRotation = targetRotation;
            }
            else
            {
                // Each frame covers deltaTime times speed of the remaining turn, about 0.016 × 12
                // ≈ 0.19 at 60 fps. The speed is floored at 0.01.
                _currentRotation = Quaternion.Slerp(_currentRotation, targetRotation, Time.deltaTime * Mathf.Max(0.01f, m_smoothSpeed));
            }

            m_target.localRotation = _currentRotation;
        }

        private static Vector3 GetSafeAxis(Vector3 axis)
        {
            // A zero or near-zero axis falls back to Vector3.right, because normalizing it would
            // give no usable direction.
            if (axis.sqrMagnitude <= 0.0001f)
            {
                return Vector3.right;
            }

            return axis.normalized;
        }
    }
}
