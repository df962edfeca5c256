using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace AlsaTor
{
public struct MotionState { public float time, move, gait, air, squash, excite; }
}
