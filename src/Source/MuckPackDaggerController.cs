/*
 * Adds a mirrored left-hand dagger to the first-person weapon rig and alternates dagger swings
 * between the game's own animator and that mirrored copy. Configure builds the copy only for the
 * local player, and that instance becomes Local. HandleUse starts each swing through the shared
 * sequence and schedules a fallback hit time. Hits then reach Strike from the native hitbox, from
 * animation events on the copy, or from the timed fallback in Update. Cancel resets the sequence,
 * both animators and dualActive whenever the item pairing or gameplay state stops holding, and
 * LateUpdate keeps the copy aligned with the real weapon parent every frame.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;

namespace MuckExpansionPack;

internal sealed class MuckPackDaggerController : MonoBehaviour
{
    internal static MuckPackDaggerController Local { get; private set; }
    /// <summary>
    /// Holds the lead hand, swing timing and pending hit for the current swing; this class only
    /// starts, schedules, polls, consumes and cancels through it.
    /// </summary>
    private readonly MuckPackDaggerSequence sequence = new MuckPackDaggerSequence();
    private InventoryItem item;
    /// <summary>
    /// The hotbar item the current swing belongs to; any change to Hotbar.Instance.currentItem
    /// cancels the swing before anything else happens.
    /// </summary>
    private InventoryItem mainItem;
    private bool local;
    private bool dualActive;
    /// <summary>
    /// Number returned by ReportDaggerSwing, sent with each hit request and reset to 0 by Cancel.
    /// </summary>
    private int strikeSequence;
    private Animator leftAnimator;
    private Transform sourceParent;
    private Transform mirroredParent;
    private Transform cameraTransform;
    /// <summary>
    /// Length of the "Attack" clip, or 0.5 when no clip has that name; swing durations are scaled
    /// against it.
    /// </summary>
    private float clipLength;
    private float nextFallbackLogAt;

    /// <summary>
    /// Non-local instances only store the item: they build no rig and never set leftAnimator, so
    /// HandleUse returns false for them and the frame methods do nothing.
    /// </summary>
    public void Configure(InventoryItem equippedItem, bool isLocal)
    {
        item = equippedItem;
        local = isLocal;
        if (!local)
        {
            return;
        }
        Local = this;
        try
        {
            BuildMirroredRig();
        }
        catch (Exception exception)
        {
            // A partly built rig is destroyed so no half-mirrored weapon stays visible;
            // leftAnimator remains null, which turns off dual swings.
            if (mirroredParent != null)
            {
                Destroy(mirroredParent.gameObject);
            }
            MuckPackRuntime.LogInfo("Dagger visual setup failed safely: " + exception);
        }
    }

    private void BuildMirroredRig()
    {
        UseInventory use = UseInventory.Instance;
        if (use == null || use.animator == null || use.renderTransform == null || use.animator.runtimeAnimatorController == null)
        {
            return;
        }
        cameraTransform = transform.parent;
        sourceParent = use.animator.transform.parent;
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        // The X scale of -1 mirrors the whole copied hierarchy, so the right-hand animations play
        // as a left hand.
        transform.localScale = new Vector3(-1f, 1f, 1f);
        // The loop below looks up each node's parent in copies, so the list has to start at the
        // animator transform and put every parent before its children; otherwise the lookup
        // throws, and Configure catches that.
        List<Transform> sources = MuckPackDaggerHierarchyPolicy.Snapshot(use.animator.transform, transform, node => node.Cast<Transform>());
        mirroredParent = new GameObject("Mirrored Weapon Parent").transform;
        mirroredParent.SetParent(transform, false);
        var copies = new Dictionary<Transform, Transform>();
        foreach (Transform source in sources)
        {
            Transform parent = source == use.animator.transform ? mirroredParent : copies[source.parent];
            CopyTransform(source, parent, copies);
        }
        Transform leftRoot = copies[use.animator.transform];
        // The mesh filter, the renderer and the render transform must all sit inside the copied
        // hierarchy, because the copies are empty objects that only get a mesh here.
        if (!copies.TryGetValue(use.renderTransform, out Transform weaponParent) ||
            use.meshFilter == null || use.meshRenderer == null ||
            !copies.TryGetValue(use.meshFilter.transform, out Transform filterRoot) ||
            !copies.TryGetValue(use.meshRenderer.transform, out Transform rendererRoot))
        {
            MuckPackRuntime.LogInfo("Dual dagger rig unavailable: weapon renderer is outside the vanilla animator hierarchy.");
            Destroy(mirroredParent.gameObject);
            mirroredParent = null;
            return;
        }
        weaponParent.localPosition = item.positionOffset;
        weaponParent.localRotation = Quaternion.Euler(item.rotationOffset);
        weaponParent.localScale = Vector3.one * item.scale;
        MeshFilter leftFilter = filterRoot.gameObject.AddComponent<MeshFilter>();
        leftFilter.sharedMesh = item.mesh;
        MeshRenderer leftRenderer = rendererRoot.gameObject.AddComponent<MeshRenderer>();
        leftRenderer.sharedMaterial = item.material;
        // Every copied node gets an event receiver, so a UseHitbox event from the left animator's
        // clips reaches Strike(true).
        foreach (Transform bridge in copies.Values)
        {
            MuckPackDaggerAnimationEvents events = bridge.gameObject.AddComponent<MuckPackDaggerAnimationEvents>();
            events.Owner = this;
        }
        leftAnimator = leftRoot.gameObject.AddComponent<Animator>();
        leftAnimator.runtimeAnimatorController = use.animator.runtimeAnimatorController;
        leftAnimator.avatar = use.animator.avatar;
        leftAnimator.applyRootMotion = false;
        // AlwaysAnimate keeps the copy animating even while its renderer is culled.
        leftAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        leftAnimator.Play("Idle", 0, 0f);
        AnimationClip clip = leftAnimator.runtimeAnimatorController.animationClips.FirstOrDefault(c => c.name == "Attack");
        clipLength = clip != null ? clip.length : 0.5f;
    }

    /// <summary>
    /// Copies only the name, layer and local transform into a new empty object, and records the
    /// source-to-copy mapping that BuildMirroredRig uses to find parents.
    /// </summary>
    private static Transform CopyTransform(Transform source, Transform parent, Dictionary<Transform, Transform> copies)
    {
        var copy = new GameObject(source.name).transform;
        copy.gameObject.layer = source.gameObject.layer;
        copy.SetParent(parent, false);
        copy.localPosition = source.localPosition;
        copy.localRotation = source.localRotation;
        copy.localScale = source.localScale;
        copies.Add(source, copy);
        return copy;
    }

    /// <summary>
    /// True only when dual wield is unlocked, this item is in the left hand, and the current hotbar
    /// item counts as a dagger.
    /// </summary>
    private bool EquippedPair()
    {
        InventoryItem mainSource = Hotbar.Instance != null ? Hotbar.Instance.currentItem : null;
        return MuckPackAbilityRuntime.DualWieldUnlocked && InventoryUI.Instance != null && InventoryUI.Instance.leftHand != null && InventoryUI.Instance.leftHand.currentItem == item && mainSource != null && MuckPackOffhandPolicy.IsDagger(mainSource.name, mainSource.type, mainSource.tag);
    }

    private bool GameplayReady()
    {
        return GameManager.state == GameManager.GameState.Game && PlayerStatus.Instance != null && PlayerStatus.Instance.hp > 0f && OtherInput.Instance != null && !OtherInput.Instance.IsAnyMenuOpen() && Cursor.lockState == CursorLockMode.Locked && Time.timeScale > 0f;
    }

    /// <summary>
    /// Returns false only when no dual dagger pair is ready, leaving the use to the caller. Every
    /// other path returns true, including clicks that are deliberately ignored.
    /// </summary>
    public bool HandleUse(UseInventory use)
    {
        if (use == null || !EquippedPair() || leftAnimator == null)
        {
            return false;
        }
        if (!GameplayReady())
        {
            Cancel();
            return true;
        }
        if (!ReferenceEquals(mainItem, Hotbar.Instance.currentItem))
        {
            Cancel();
            mainItem = Hotbar.Instance.currentItem;
        }
        // Before a dual swing is running, clicks are ignored while the native animator still plays
        // an Equip or Attack clip.
        if (!dualActive)
        {
            AnimatorClipInfo[] current = use.animator.GetCurrentAnimatorClipInfo(0);
            if (current.Any(c => c.clip.name.Contains("Equip") || c.clip.name.Contains("Attack")))
            {
                return true;
            }
        }
        float multiplier = PowerupInventory.Instance != null ? PowerupInventory.Instance.GetAttackSpeedMultiplier(null) : 1f;
        float duration = MuckPackOffhandPolicy.GetDaggerAttackDuration(clipLength, mainItem.attackSpeed, multiplier);
        // Any overdue fallback hit is delivered before a new swing can replace it.
        TryTimedHit();
        if (!sequence.TryStart(Time.time, duration, out bool leftLeads))
        {
            return true;
        }
        dualActive = true;
        Animator leader = leftLeads ? leftAnimator : use.animator;
        (leftLeads ? use.animator : leftAnimator).Play("Idle", 0, 0f);
        // For example, clipLength 0.5 and duration 0.25 give an AttackSpeed of 2, so the clip
        // plays at double speed.
        leader.SetFloat("AttackSpeed", clipLength / duration);
        // The integer overload excludes the upper bound, so variant is 1, 2 or 3.
        int variant = UnityEngine.Random.Range(1, 4);
        leader.Play("Attack" + variant.ToString(), 0, 0f);
        // Variant 1 plays the state "Attack1", but its clip is looked up as "Attack".
        string clipName = variant == 1 ? "Attack" : "Attack" + variant.ToString();
        AnimationClip matched = leader.runtimeAnimatorController.animationClips.FirstOrDefault(c => c.name == clipName);
        AnimationEvent nativeEvent = matched != null ? matched.events.FirstOrDefault(e => e.functionName == "UseHitbox") : null;
        // The native event time is scaled to the new duration. An event at 0.2 s in a 0.5 s clip
        // with duration 0.25 lands at 0.1 s; without an event the hit falls at 35% of the
        // duration.
        float hitTime = nativeEvent != null ? nativeEvent.time * duration / clipLength : duration * 0.35f;
        // The fallback waits the smaller of 0.02 s and 10% of the duration past the expected hit,
        // clamped to the swing: 0.1 + 0.02 gives 0.12 s from now.
        sequence.ScheduleHitFallback(Time.time + Mathf.Clamp(hitTime + Mathf.Min(0.02f, duration * 0.1f), 0f, duration));
        if (use.swingSfx != null)
        {
            use.swingSfx.Randomize(0.15f * duration / clipLength);
        }
        if (CooldownBar.Instance != null)
        {
            CooldownBar.Instance.ResetCooldownTime(duration, false);
        }
        strikeSequence = MuckPackPlayerPresentationRuntime.ReportDaggerSwing(leftLeads, duration);
        return true;
    }

    /// <summary>
    /// Returns true for any hitbox other than the active one. With no dual swing running, it
    /// returns false only while the pair is equipped; during a swing it takes the hit as a
    /// right-hand strike and returns false.
    /// </summary>
    public bool HandleNativeHit(HitBox hitBox)
    {
        HitBox active = ResolveHitbox();
        if (hitBox != active)
        {
            return true;
        }
        if (!dualActive)
        {
            return !EquippedPair();
        }
        Strike(false);
        return false;
    }

    private static HitBox ResolveHitbox()
    {
        UseInventory use = UseInventory.Instance;
        if (use == null)
        {
            return null;
        }
        return MuckPackDaggerHitboxPolicy.Select(
            use.animator != null ? use.animator.GetComponent<HitBox>() : null,
            use.hitBox,
            candidate => candidate != null && candidate.isActiveAndEnabled && candidate.playerCam != null);
    }

    /// <summary>
    /// Re-checks pairing, gameplay state and main item, and cancels the whole swing if any has
    /// changed. The sequence then decides whether this hand still has a hit to consume.
    /// </summary>
    internal void Strike(bool left)
    {
        if (!dualActive || !EquippedPair() || !GameplayReady() || !ReferenceEquals(mainItem, Hotbar.Instance.currentItem))
        {
            Cancel();
            return;
        }
        if (!sequence.TryConsumeHit(left))
        {
            return;
        }
        HitBox active = ResolveHitbox();
        if (active == null)
        {
            MuckPackRuntime.LogInfo("Dagger hit skipped: no active camera-bound animation hitbox.");
            return;
        }
        MuckPackPlayerPresentationRuntime.RequestDaggerHit(strikeSequence, left, active.playerCam.position, active.playerCam.forward);
    }

    /// <summary>
    /// Also runs when nothing is active: it then only resets the sequence, the strike number and
    /// the left animator.
    /// </summary>
    private void Cancel()
    {
        sequence.Cancel();
        if (dualActive)
        {
            MuckPackPlayerPresentationRuntime.CancelDaggerStrike();
        }
        strikeSequence = 0;
        // The native animator is reset only while it still shows the same main item, so a newly
        // selected item's animation is not cut short.
        if (dualActive && Hotbar.Instance != null && ReferenceEquals(mainItem, Hotbar.Instance.currentItem) && UseInventory.Instance != null && UseInventory.Instance.animator != null)
        {
            UseInventory.Instance.animator.Play("Idle", 0, 0f);
        }
        if (leftAnimator != null)
        {
            leftAnimator.Play("Idle", 0, 0f);
        }
        dualActive = false;
    }

    private void Update()
    {
        if (local && dualActive && (!EquippedPair() || !GameplayReady() || !ReferenceEquals(mainItem, Hotbar.Instance.currentItem)))
        {
            Cancel();
        }
        if (local)
        {
            TryTimedHit();
        }
    }

    /// <summary>
    /// Delivers the hit when no animation event has done so by the scheduled time; its diagnostic
    /// log is limited to once every 3 unscaled seconds.
    /// </summary>
    private void TryTimedHit()
    {
        if (!dualActive || !sequence.TryGetDueHit(Time.time, out bool left))
        {
            return;
        }
        if (Time.unscaledTime >= nextFallbackLogAt)
        {
            nextFallbackLogAt = Time.unscaledTime + 3f;
            MuckPackRuntime.LogInfo("Dagger diagnostic: timed hit fallback, seq=" + strikeSequence.ToString() + ", left=" + left.ToString());
        }
        Strike(left);
    }

    /// <summary>
    /// Runs after animation so the copy follows the final pose, expressing the source parent in
    /// camera space. A source lossy scale of 2 under a camera scale of 1 gives a local scale of 2.
    /// </summary>
    private void LateUpdate()
    {
        if (!local)
        {
            return;
        }
        if (mirroredParent == null || cameraTransform == null || sourceParent == null)
        {
            return;
        }
        mirroredParent.localPosition = cameraTransform.InverseTransformPoint(sourceParent.position);
        mirroredParent.localRotation = Quaternion.Inverse(cameraTransform.rotation) * sourceParent.rotation;
        Vector3 source = sourceParent.lossyScale;
        Vector3 camera = cameraTransform.lossyScale;
        mirroredParent.localScale = new Vector3(source.x / camera.x, source.y / camera.y, source.z / camera.z);
    }

    private void OnDestroy()
    {
        if (local && Local == this)
        {
            Cancel();
            Local = null;
        }
    }

    /// <summary>
    /// Cancelling on disable keeps a swing from resuming later; OnDestroy also clears Local if it
    /// still points here.
    /// </summary>
    private void OnDisable()
    {
        if (local && Local == this)
        {
            Cancel();
        }
    }
}

internal sealed class MuckPackDaggerAnimationEvents : MonoBehaviour
{
    internal MuckPackDaggerController Owner;

    /// <summary>
    /// Always reports the left hand, because this receiver is only added to the mirrored copies.
    /// </summary>
    public void UseHitbox()
    {
        if (Owner != null)
        {
            Owner.Strike(true);
        }
    }
}
