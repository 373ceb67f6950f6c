/*
 * A trigger that applies dagger damage once, to the first hitable collider it touches, ignoring
 * objects tagged Build and the owner's own actor.
 */
using UnityEngine;

namespace MuckExpansionPack;

internal sealed class MuckPackDaggerLightning : MonoBehaviour
{
    private int playerId;
    private int damage;
    private bool consumed;

    public void Initialize(int owner, int amount)
    {
        playerId = owner;
        damage = amount;
        Collider collider = GetComponent<Collider>();
        if (collider != null)
        {
            collider.enabled = true;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (consumed || other.CompareTag("Build"))
        {
            return;
        }
        Hitable target = other.GetComponent<Hitable>();
        // A missing Hitable, or an actor whose id is the owner's, leaves the trigger unconsumed so
        // a later target can still be hit.
        if (target == null || target is HitableActor && target.GetId() == playerId)
        {
            return;
        }
        consumed = true;
        MuckPackPlayerPresentationRuntime.ApplyDaggerTarget(playerId, target, damage, 0f, 3, transform.position, -1);
    }
}
