/*
 * Empty components that serve only as tags, found through GetComponent.
 */
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class OtherMuckSmeagullMarker : MonoBehaviour
    {
    }

    internal sealed class SmeagullSupportMobMarker : MonoBehaviour
    {
    }
}
