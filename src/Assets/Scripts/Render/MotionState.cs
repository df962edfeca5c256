/*
 * Holds six float fields together as one copyable value, without behaviour.
 */
namespace AlsaTor
{
public struct MotionState { public float time, move, gait, air, squash, excite; }
}
