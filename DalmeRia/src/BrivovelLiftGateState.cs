/*
 * Lift gate motion states, two resting and two moving, declared outside any namespace.
 */
using UnityEngine;

public enum BrivovelLiftGateState
{
    Closed,
    Opening,
    Open,
    Closing
}
