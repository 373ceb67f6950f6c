/*
 * Keeps Muck's recipe unlock arrays long enough for every registered item id, merges back flags
 * captured before startup, and scans owned inventory items to unlock recipes; it also places
 * remote players' weapons, left-hand daggers and shield arm. A startup snapshot is taken with
 * CaptureStartup, and RestoreStartup first widens the arrays, then merges the snapshot, then runs
 * the sparse scan. The scan reads and writes the same private arrays and queue of UiEvents through
 * Harmony's Traverse, and a static flag stops it from re-entering itself. On the remote side, the
 * grip policy supplies offsets and bone-name matching, and the rig helper finds bones. The dagger
 * controller copies the right arm's attack pose onto the left arm in LateUpdate and undoes it in
 * the next Update, and the shield controller, ordered after it, blends the left arm between idle
 * and blocking poses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MuckExpansionPack
{
    // Recipe discovery and inventory refreshes are kept together because they
    // share Muck's unlock arrays.
    internal static class MuckPackRecipeUnlockRuntime
    {
        /// <summary>
        /// Re-entrancy guard for RunSparseCheckNewUnlocks: a nested call made while a scan is in
        /// progress returns at once, and the finally block clears it even when the scan throws.
        /// </summary>
        private static bool scanning;

        /// <summary>
        /// Reads the three private unlock arrays by reflection and the public alertCleared array
        /// into one StartupState; any of the four may be null.
        /// </summary>
        internal static StartupState CaptureStartup(UiEvents instance)
        {
            var traverse = Traverse.Create(instance);
            return new StartupState
            {
                Hard = traverse.Field("unlockedHard").GetValue<bool[]>(),
                Soft = traverse.Field("unlockedSoft").GetValue<bool[]>(),
                Stations = traverse.Field("stationsUnlocked").GetValue<bool[]>(),
                Alerts = instance.alertCleared
            };
        }

        internal static void RestoreStartup(UiEvents instance, StartupState before)
        {
            // The arrays are widened before merging, so every merge target already covers every
            // registered id.
            EnsureUnlockArrays(instance);
            if (instance == null)
                return;

            var traverse = Traverse.Create(instance);
            if (before != null)
            {
                MuckPackRecipeUnlockPolicy.MergeUnlockFlags(traverse.Field("unlockedHard").GetValue<bool[]>(), before.Hard);
                MuckPackRecipeUnlockPolicy.MergeUnlockFlags(traverse.Field("unlockedSoft").GetValue<bool[]>(), before.Soft);
                MuckPackRecipeUnlockPolicy.MergeUnlockFlags(traverse.Field("stationsUnlocked").GetValue<bool[]>(), before.Stations);
                MuckPackRecipeUnlockPolicy.MergeUnlockFlags(instance.alertCleared, before.Alerts);
            }

            // The scan runs after the merge, so restored hard flags count when requirement flags
            // are built for each candidate.
            RunSparseCheckNewUnlocks(instance);
        }

        /// <summary>
        /// Builds a fresh set of the player's cells on every call, so a cell outside the inventory
        /// UI, or any cell while no InventoryUI exists, gives false.
        /// </summary>
        internal static bool IsOwnedInventoryCell(InventoryCell cell)
        {
            return cell != null && GetOwnedCells().Contains(cell);
        }

        /// <summary>
        /// Gathers main, hotkey and armor cells plus the left-hand and arrow slots, and skips
        /// nulls; the HashSet drops a cell that appears in two lists.
        /// </summary>
        private static HashSet<InventoryCell> GetOwnedCells()
        {
            var cells = new HashSet<InventoryCell>();
            var ui = InventoryUI.Instance;
            if (ui == null)
                return cells;
            if (ui.cells != null)
                foreach (var cell in ui.cells)
                    if (cell != null) cells.Add(cell);
            // A null hotkey or armor array becomes an empty one, so it is skipped rather than
            // enumerated.
            foreach (var cell in ui.hotkeyCells ?? Array.Empty<InventoryCell>())
                if (cell != null) cells.Add(cell);
            foreach (var cell in ui.armorCells ?? Array.Empty<InventoryCell>())
                if (cell != null) cells.Add(cell);
            if (ui.leftHand != null)
                cells.Add(ui.leftHand);
            if (ui.arrows != null)
                cells.Add(ui.arrows);
            return cells;
        }

        /// <summary>
        /// A lazy iterator: nothing runs until the caller enumerates it. It yields the registry id
        /// of each owned stack, and also the item held on the mouse, so two stacks of one item
        /// yield that id twice.
        /// </summary>
        private static IEnumerable<int> GetOwnedRegisteredIds(Dictionary<int, InventoryItem> registry)
        {
            var owned = GetOwnedCells().Select(cell => cell.currentItem).ToList();
            if (InventoryUI.Instance != null)
                owned.Add(InventoryUI.Instance.currentMouseItem);
            foreach (var item in owned)
            {
                // Skips empty slots, stacks with zero or negative amount, and ids the registry
                // does not hold.
                if (item == null || item.amount <= 0 || !registry.TryGetValue(item.id, out var registered))
                    continue;
                // InventoryCell stores id, but Muck's sorting/crafting paths key
                // by name.  A changed id is an ownership mismatch, not recipe
                // knowledge.
                if (string.Equals(registered.name, item.name, StringComparison.OrdinalIgnoreCase))
                    yield return registered.id;
            }
        }

        /// <summary>
        /// Crafting lists are rebuilt only while the inventory UI is active in the hierarchy; the
        /// type pattern also rejects a null CraftingUi.
        /// </summary>
        internal static void RefreshVisibleRecipes()
        {
            var ui = InventoryUI.Instance;
            if (ui != null && ui.gameObject.activeInHierarchy && ui.CraftingUi is CraftingUI craftingUi)
                craftingUi.UpdateCraftables();
        }

        internal static void EnsureUnlockArrays(UiEvents instance)
        {
            // Without the item registry there is no length to aim for, so the arrays are left as
            // they are.
            if (instance == null || ItemManager.Instance == null || ItemManager.Instance.allItems == null)
                return;

            // Example: if the registry is keyed 0, 1 and 40 and one item carries id 42, the length
            // is 43, so ids 0 through 42 index safely.
            var requiredLength = GetRequiredUnlockArrayLength();
            var traverse = Traverse.Create(instance);

            // Expansion preserves earlier flags and leaves new IDs locked.
            traverse.Field("unlockedHard").SetValue(Expand(traverse.Field("unlockedHard").GetValue<bool[]>(), requiredLength));
            traverse.Field("unlockedSoft").SetValue(Expand(traverse.Field("unlockedSoft").GetValue<bool[]>(), requiredLength));
            traverse.Field("stationsUnlocked").SetValue(Expand(traverse.Field("stationsUnlocked").GetValue<bool[]>(), requiredLength));
            // alertCleared is public, so it is widened directly instead of through Traverse.
            instance.alertCleared = Expand(instance.alertCleared, requiredLength);
        }

        /// <summary>
        /// Widens the arrays, records owned items as discovered, marks newly craftable recipes as
        /// soft-unlocked and queues them, then calls the game's private Unlock to process the
        /// queue.
        /// </summary>
        internal static void RunSparseCheckNewUnlocks(UiEvents instance)
        {
            if (scanning)
                return;

            scanning = true;
            try
            {
                EnsureUnlockArrays(instance);
                // EnsureUnlockArrays returns silently on these same conditions, so they are
                // checked again before the arrays are used.
                if (instance == null || ItemManager.Instance == null || ItemManager.Instance.allItems == null)
                    return;

                var traverse = Traverse.Create(instance);
                var unlockedHard = traverse.Field("unlockedHard").GetValue<bool[]>();
                var unlockedSoft = traverse.Field("unlockedSoft").GetValue<bool[]>();
                var unlockedStations = traverse.Field("stationsUnlocked").GetValue<bool[]>();
                var idsToUnlock = traverse.Field("idsToUnlock").GetValue<Queue<int>>();
                if (unlockedHard == null || unlockedSoft == null || unlockedStations == null || idsToUnlock == null)
                    return;

                // Re-keys the registry by each item's own id and drops nulls and negative ids;
                // when two entries share an id, the first one enumerated wins, so entries keyed 5
                // and 7 that both carry id 5 become one entry 5.
                var itemsById = ItemManager.Instance.allItems.Values
                    .Where(item => item != null && item.id >= 0)
                    .GroupBy(item => item.id)
                    .ToDictionary(group => group.Key, group => group.First());
                var recovered = MuckPackRecipeUnlockPolicy.RecordOwnedDiscoveries(GetOwnedRegisteredIds(itemsById), unlockedHard, unlockedSoft);
                if (recovered > 0)
                    MuckPackRuntime.LogInfo("Recipe discovery recovered " + recovered + " owned item types.");

                // Select is lazy, so each candidate reads the soft, station and hard flags when
                // the policy enumerates it, which is after the owned-item discoveries above.
                var newIds = MuckPackRecipeUnlockPolicy.GetNewSoftUnlockIds(
                    MuckPackRecipeUnlockPolicy.GetRegisteredScanIds(itemsById.Keys, unlockedSoft.Length)
                        .Select(id => CreateCandidate(itemsById[id], id, unlockedSoft, unlockedStations, unlockedHard)));
                // Each new id is flagged before it is queued, so a later scan treats it as already
                // soft-unlocked.
                foreach (var id in newIds)
                {
                    unlockedSoft[id] = true;
                    idsToUnlock.Enqueue(id);
                }

                // The private Unlock is invoked through Traverse only when something is queued,
                // including ids that were already queued before this scan.
                if (idsToUnlock.Count > 0)
                    traverse.Method("Unlock").GetValue();
            }
            finally
            {
                scanning = false;
            }
        }

        /// <summary>
        /// Never shrinks and never reallocates an array that is already long enough; earlier flags
        /// keep their index. Example: [true, false, true] widened to 5 becomes [true, false, true,
        /// false, false]. A required length of zero or less returns the source as it is, even when
        /// it is null.
        /// </summary>
        internal static bool[] Expand(bool[] source, int requiredLength)
        {
            if (requiredLength <= 0)
                return source;
            if (source == null)
                return new bool[requiredLength];
            if (source.Length >= requiredLength)
                return source;

            var expanded = new bool[requiredLength];
            source.CopyTo(expanded, 0);
            return expanded;
        }

        /// <summary>
        /// Takes the largest of the entry count, each key plus one and each item id plus one. An
        /// empty registry gives 0, which Expand treats as nothing to do. The caller must have
        /// checked that ItemManager and allItems are not null.
        /// </summary>
        internal static int GetRequiredUnlockArrayLength()
        {
            var length = ItemManager.Instance.allItems.Count;
            foreach (var entry in ItemManager.Instance.allItems)
            {
                length = Math.Max(length, entry.Key + 1);
                if (entry.Value != null)
                    length = Math.Max(length, entry.Value.id + 1);
            }

            return length;
        }

        private static MuckPackRecipeUnlockCandidate CreateCandidate(InventoryItem item, int itemId, bool[] soft, bool[] stations, bool[] hard)
        {
            // No station requirement counts as unlocked; otherwise the station's id must be in
            // range and its flag set, and an out-of-range id counts as locked.
            var stationUnlocked = item.stationRequirement == null ||
                (item.stationRequirement.id >= 0 && item.stationRequirement.id < stations.Length && stations[item.stationRequirement.id]);
            return new MuckPackRecipeUnlockCandidate(
                itemId,
                item.name,
                item.craftable,
                soft[itemId],
                stationUnlocked,
                item.unlockWithFirstRequirementOnly,
                GetRequirementUnlocks(item, hard));
        }

        /// <summary>
        /// Returns one flag per requirement, in requirement order. The flag is true only when that
        /// requirement's item id is in range and hard-unlocked, and a requirement without an item
        /// counts as -1, which is locked. A missing item, requirement list or array gives an empty
        /// list.
        /// </summary>
        private static IReadOnlyList<bool> GetRequirementUnlocks(InventoryItem item, bool[] unlockedHard)
        {
            var values = new List<bool>();
            if (item == null || item.requirements == null || unlockedHard == null)
                return values;
            foreach (var requirement in item.requirements)
            {
                var requirementId = requirement.item != null ? requirement.item.id : -1;
                values.Add(requirementId >= 0 && requirementId < unlockedHard.Length && unlockedHard[requirementId]);
            }

            return values;
        }

        /// <summary>
        /// Holds the array references read by CaptureStartup; any field may be null, and
        /// RestoreStartup skips the merge only when the whole object is null.
        /// </summary>
        internal sealed class StartupState
        {
            public bool[] Hard;
            public bool[] Soft;
            public bool[] Stations;
            public bool[] Alerts;
        }
    }

    // ================================================================
    // REMOTE PLAYER DAGGER/WEAPON TRANSFORM LOGIC
    // ================================================================
    // These transforms are scale-sensitive: desired world scale must be
    // divided by the inherited parent scale.
    public static class MuckPackRemoteGripPolicy
    {
        /// <summary>
        /// The target world scale for the left-hand dagger; LocalScale divides it by the parent's
        /// inherited scale.
        /// </summary>
        public const float DaggerWorldScale = 0.57324f;

        public static bool ShouldRaiseShieldArm(bool dead, bool disconnected, bool visible)
        {
            return !dead && !disconnected && visible;
        }

        /// <summary>
        /// Expects a bone name such as RightLowerArm, which normalizes to rightlowerarm, giving
        /// part lowerarm and suffix r. Returns the first matching name in input order, or null.
        /// </summary>
        public static string ResolveBoneName(IEnumerable<string> names, string target)
        {
            var wanted = Normalize(target);
            var left = wanted.StartsWith("left", StringComparison.Ordinal);
            var part = wanted.Substring(left ? 4 : 5);
            var suffix = left ? "l" : "r";
            var all = names.ToArray();

            // Rigs with shoulder and *_end hand bones use Muck's own naming.
            if (all.Any(n => Normalize(n) == "hand" + suffix + "end") &&
                all.Any(n => Normalize(n) == "shoulder" + suffix))
            {
                var muck = part == "upperarm" ? "shoulder" + suffix :
                    part == "lowerarm" ? "hand" + suffix :
                    part == "hand" ? "hand" + suffix + "end" : null;
                if (muck != null)
                    return all.FirstOrDefault(n => Normalize(n) == muck);
            }

            // Fallback matching accepts the exact name, part+side or side+part (lowerarmr,
            // rlowerarm), arm or forearm names for the two arm segments, and wrist names for the
            // hand.
            return all.FirstOrDefault(value =>
            {
                var normalized = Normalize(value);
                return normalized == wanted || normalized == part + suffix || normalized == suffix + part ||
                    (part == "upperarm" && (normalized == (left ? "leftarm" : "rightarm") || normalized == "arm" + suffix)) ||
                    (part == "lowerarm" && (normalized == (left ? "leftforearm" : "rightforearm") || normalized == "forearm" + suffix)) ||
                    (part == "hand" && (normalized == "wrist" + suffix || normalized == suffix + "wrist"));
            });
        }

        /// <summary>
        /// Lower-cases the name, keeps only letters and digits, and strips a leading mixamorig, so
        /// mixamorig:LeftForeArm becomes leftforearm; null becomes an empty string.
        /// </summary>
        private static string Normalize(string value)
        {
            var alphanumeric = new string((value ?? string.Empty).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            return alphanumeric.StartsWith("mixamorig", StringComparison.Ordinal)
                ? alphanumeric.Substring(9)
                : alphanumeric;
        }

        public static Vector3 LocalScale(float worldScale, Vector3 parentScale)
        {
            return new Vector3(ScaleAxis(worldScale, parentScale.x), ScaleAxis(worldScale, parentScale.y), ScaleAxis(worldScale, parentScale.z));
        }

        private static float ScaleAxis(float desired, float inherited)
        {
            // The absolute value keeps a mirrored parent from flipping the sign, and a NaN,
            // infinite or near-zero parent scale leaves the desired value unchanged. Example:
            // 0.57324 under a parent scale of -2 gives 0.28662.
            return float.IsNaN(inherited) || float.IsInfinity(inherited) || Math.Abs(inherited) < 0.0001f ? desired : desired / Math.Abs(inherited);
        }

        public static Vector3 ShieldPosition(bool blocking)
        {
            return blocking ? new Vector3(-0.66f, -0.26f, 0.34f) : new Vector3(-0.58f, -0.16f, 0.34f);
        }

        public static Vector3 ShieldRotation(bool blocking)
        {
            return blocking ? new Vector3(345.62f, 289.47f, 187.68f) : new Vector3(355.62f, 269.47f, 187.68f);
        }

        public static Vector3 WeaponPosition(bool hammer)
        {
            return hammer ? new Vector3(-0.37623f, 0.11634f, -0.23074f) : new Vector3(-0.12552f, 0.13343f, -0.16669f);
        }

        public static Vector3 WeaponRotation
        {
            get { return new Vector3(0.73f, 1.36f, 82.03f); }
        }

        public static Vector3 TorchPosition
        {
            get { return new Vector3(-0.36f, -0.66f, 0.09f); }
        }

        /// <summary>
        /// Holds the same Euler angles as ShieldRotation(false); the left dagger uses it as its
        /// local rotation.
        /// </summary>
        public static Vector3 UprightLeftRotation
        {
            get { return new Vector3(355.62f, 269.47f, 187.68f); }
        }

        public static Vector3 LeftDaggerPosition
        {
            get { return new Vector3(-0.16302f, -0.47203f, 0.15819f); }
        }
    }

    // ================================================================
    // REMOTE DAGGER ATTACK POSE
    // ================================================================
    internal static class MuckPackRemoteRig
    {
        /// <summary>
        /// Prefers the player's onlinePlayer field and otherwise searches the children, inactive
        /// ones included.
        /// </summary>
        public static OnlinePlayer GetPlayer(PlayerManager player)
        {
            if (player == null)
                return null;
            return player.onlinePlayer != null ? player.onlinePlayer : player.GetComponentInChildren<OnlinePlayer>(true);
        }

        public static Transform Bone(OnlinePlayer player, HumanBodyBones bone)
        {
            if (player == null)
                return null;
            var animator = player.animator;
            // The humanoid mapping is used only for a valid human avatar; a generic rig, or an
            // unmapped bone, falls through to matching by name.
            if (animator != null && animator.isHuman && animator.avatar != null && animator.avatar.isValid)
            {
                var humanBone = animator.GetBoneTransform(bone);
                if (humanBone != null)
                    return humanBone;
            }

            // Searches the whole hierarchy, inactive objects included, under the animator or else
            // the player. The bone returned is the first transform whose name equals the resolved
            // one.
            var all = (animator != null ? animator.transform : player.transform).GetComponentsInChildren<Transform>(true);
            var target = MuckPackRemoteGripPolicy.ResolveBoneName(all.Select(t => t.name), bone.ToString());
            return target != null ? all.FirstOrDefault(t => t.name == target) : null;
        }
    }

    /// <summary>
    /// The high execution order runs this after scripts with lower order in the same frame; the
    /// shield arm controller, at 11000, runs after this one.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class MuckPackRemoteDaggerController : MonoBehaviour
    {
        private PlayerManager player;
        private OnlinePlayer online;
        private Animator animator;
        private Transform basis;
        /// <summary>
        /// Upper arm, lower arm and hand for each side; right stays null when setup fails, and
        /// every other method checks it.
        /// </summary>
        private Transform[] right, left;
        private Quaternion[] correction;
        private Quaternion[] idleRight;
        private readonly Quaternion[] targetRotations = new Quaternion[3];
        /// <summary>
        /// Animated local rotations saved in LateUpdate and put back by RestorePose, so the
        /// mirrored pose lasts only until the next Update or stop.
        /// </summary>
        private Quaternion[] originalRight, originalLeft;
        private bool poseOverridden, swinging, leftSwing;
        /// <summary>
        /// The 0.5 second default stays until an Attack clip is found in Configure.
        /// </summary>
        private float endsAt, previousSpeed, clipLength = 0.5f;

        /// <summary>
        /// Bails out without an animator, an online player or its weapon, and clears right if any
        /// of the six bones is missing, so a failed setup leaves the controller inert.
        /// </summary>
        public void Configure(PlayerManager owner)
        {
            player = owner;
            online = MuckPackRemoteRig.GetPlayer(owner);
            animator = online != null ? online.animator : owner.GetComponentInChildren<Animator>();
            if (animator == null || online == null || online.weapon == null)
                return;
            basis = animator.transform;
            right = new[] { MuckPackRemoteRig.Bone(online, HumanBodyBones.RightUpperArm), MuckPackRemoteRig.Bone(online, HumanBodyBones.RightLowerArm), MuckPackRemoteRig.Bone(online, HumanBodyBones.RightHand) };
            left = new[] { MuckPackRemoteRig.Bone(online, HumanBodyBones.LeftUpperArm), MuckPackRemoteRig.Bone(online, HumanBodyBones.LeftLowerArm), MuckPackRemoteRig.Bone(online, HumanBodyBones.LeftHand) };
            if (right.Any(t => t == null) || left.Any(t => t == null))
            {
                right = null;
                return;
            }

            correction = new Quaternion[3];
            idleRight = new Quaternion[3];
            originalRight = new Quaternion[3];
            originalLeft = new Quaternion[3];
            // For each bone, in animator space, the left rotation times the inverse of the
            // mirrored right rotation. LateUpdate multiplies this by the mirrored right rotation,
            // which at setup time reproduces the left bone exactly, so the gap between the two
            // sides at rest carries into every swing.
            for (var i = 0; i < 3; i++)
                correction[i] = Quaternion.Inverse(basis.rotation) * left[i].rotation *
                    Quaternion.Inverse(MirrorRotation(Quaternion.Inverse(basis.rotation) * right[i].rotation));

            transform.localPosition = MuckPackRemoteGripPolicy.LeftDaggerPosition;
            transform.localRotation = Quaternion.Euler(MuckPackRemoteGripPolicy.UprightLeftRotation);
            var scale = MuckPackRemoteGripPolicy.LocalScale(MuckPackRemoteGripPolicy.DaggerWorldScale, transform.parent.lossyScale);
            // Negating X mirrors the dagger for the left hand after the scale has been corrected
            // for the parent's inherited scale.
            transform.localScale = new Vector3(-scale.x, scale.y, scale.z);
            if (transform.childCount > 0)
                MuckPackAuthoredPose.RemoteLeftDagger.SetLocal(transform.GetChild(0));
            var clip = animator.runtimeAnimatorController != null
                ? animator.runtimeAnimatorController.animationClips.FirstOrDefault(c => c.name == "Attack")
                : null;
            if (clip != null)
                clipLength = clip.length;
        }

        /// <summary>
        /// Example: a rotation about Y by 30 degrees becomes one about Y by -30 degrees, while a
        /// rotation about X keeps its angle.
        /// </summary>
        private static Quaternion MirrorRotation(Quaternion value)
        {
            // The rig is scaled (-1, 1, 1); conjugating by X-reflection yields
            // a proper rotation.
            return new Quaternion(value.x, -value.y, -value.z, value.w);
        }

        /// <summary>
        /// The pose is restored first so that idleRight records animated rotations and not the
        /// mirrored override. The speed and idle pose are captured only when no swing is running,
        /// so a chained swing still returns the original speed. Example: a 0.5 s clip played over
        /// 0.25 s sets AnimationSpeed to 2.
        /// </summary>
        public void PlaySwing(bool isLeft, float duration)
        {
            if (right == null || online == null || player == null || player.dead || player.disconnected)
                return;
            RestorePose();
            if (!swinging)
            {
                previousSpeed = animator.GetFloat("AnimationSpeed");
                for (var i = 0; i < 3; i++) idleRight[i] = right[i].localRotation;
            }
            leftSwing = isLeft;
            swinging = true;
            endsAt = Time.time + duration;
            animator.SetFloat("AnimationSpeed", clipLength / duration);
            animator.Play("Attack", 0, 0f);
        }

        private void Update()
        {
            RestorePose();
            // The swing also ends when the player dies or disconnects, not only when its time runs
            // out.
            if (swinging && (Time.time >= endsAt || player == null || player.dead || player.disconnected))
                StopSwing();
        }

        private void LateUpdate()
        {
            // Only left-hand swings are overridden; a right swing plays the Attack clip unchanged.
            if (!swinging || !leftSwing || right == null)
                return;
            // All targets are computed from the animated right arm before any bone is written,
            // because resetting the right upper arm would change the world rotation that the lower
            // bones report.
            for (var i = 0; i < 3; i++)
            {
                originalRight[i] = right[i].localRotation;
                originalLeft[i] = left[i].localRotation;
                targetRotations[i] = basis.rotation * correction[i] * MirrorRotation(Quaternion.Inverse(basis.rotation) * right[i].rotation);
            }
            // Written parent first, so each child's world rotation is set after its parent has
            // moved.
            for (var i = 0; i < 3; i++)
                left[i].rotation = targetRotations[i];
            // The right arm is held at the idle pose captured when the swing started, so only the
            // left arm appears to attack.
            for (var i = 0; i < 3; i++)
                right[i].localRotation = idleRight[i];
            poseOverridden = true;
        }

        private void RestorePose()
        {
            if (!poseOverridden || right == null)
                return;
            for (var i = 0; i < 3; i++)
            {
                if (right[i] != null) right[i].localRotation = originalRight[i];
                if (left[i] != null) left[i].localRotation = originalLeft[i];
            }
            poseOverridden = false;
        }

        /// <summary>
        /// The animator speed is restored only if a swing was running, so a repeated stop does not
        /// overwrite the speed with a stale value.
        /// </summary>
        private void StopSwing()
        {
            RestorePose();
            if (swinging && animator != null)
                animator.SetFloat("AnimationSpeed", previousSpeed);
            swinging = false;
        }

        private void OnDisable() { StopSwing(); }
        private void OnDestroy() { StopSwing(); }
    }

    internal sealed class MuckPackRemoteWeaponPose : MonoBehaviour
    {
        private Quaternion baseline;
        private Vector3 baselinePosition, baselineScale;
        private bool captured;

        /// <summary>
        /// The first call records the baseline transform, so repeated calls reset to it and never
        /// stack offsets. For the hammer, the offset is scaled per axis by the baseline scale and
        /// rotated by the baseline rotation before it is added. Then one authored pose is appended,
        /// in order of priority: hammer, dagger, Charizard, then a tool looked up by item name, and
        /// nothing is appended if that lookup returns null.
        /// </summary>
        public void Apply(bool captainBolt, bool dagger, bool charizard, string itemName = null)
        {
            if (!captured)
            {
                baseline = transform.localRotation;
                baselinePosition = transform.localPosition;
                baselineScale = transform.localScale;
                captured = true;
            }

            var hammer = captainBolt;
            transform.localScale = baselineScale;
            transform.localPosition = hammer ? baselinePosition + baseline * Vector3.Scale(baselineScale, MuckPackRemoteGripPolicy.WeaponPosition(true)) : baselinePosition;
            transform.localRotation = hammer ? baseline * Quaternion.Euler(MuckPackRemoteGripPolicy.WeaponRotation) : baseline;
            if (captainBolt)
                MuckPackAuthoredPose.RemoteHammer.AppendTo(transform);
            else if (dagger)
                MuckPackAuthoredPose.RemoteRightDagger.AppendTo(transform);
            else if (charizard)
                MuckPackAuthoredPose.RemoteCharizard.AppendTo(transform);
            else
                MuckPackAuthoredPose.RemoteTool(itemName)?.AppendTo(transform);
        }
    }

    // ================================================================
    // REMOTE SHIELD & WEAPON ARM POSING
    // ================================================================
    public static class MuckPackRemoteShieldArmPose
    {
        public static Vector3 UpperArm(bool blocking)
        {
            return blocking ? new Vector3(335f, 16.636993f, 155.59f) : new Vector3(358.1f, 8.646004f, 157.381f);
        }

        public static Vector3 Forearm(bool blocking)
        {
            return blocking ? new Vector3(345.4133f, 79.29959f, 83.86873f) : new Vector3(346.66818f, 89.07163f, 81.09218f);
        }

        public static Vector3 Wrist(bool blocking)
        {
            return blocking ? new Vector3(18.977673f, 355.07404f, 239.14902f) : new Vector3(6.008865f, 359.3639f, 257.12964f);
        }
    }

    /// <summary>
    /// Runs after the dagger controller, so the shield arm pose is applied last in LateUpdate.
    /// </summary>
    [DefaultExecutionOrder(11000)]
    internal sealed class MuckPackRemoteShieldArmController : MonoBehaviour
    {
        private PlayerManager player;
        private MuckPackShieldArmOverlay overlay;
        private bool blocking;
        private float blockBlend;
        private float weight;

        public void Configure(PlayerManager owner)
        {
            // The previous overlay is reset before it is replaced, so bones from an earlier
            // configuration are not left posed.
            Restore();
            player = owner;
            var online = MuckPackRemoteRig.GetPlayer(owner);
            overlay = new MuckPackShieldArmOverlay(
                MuckPackRemoteRig.Bone(online, HumanBodyBones.LeftUpperArm),
                MuckPackRemoteRig.Bone(online, HumanBodyBones.LeftLowerArm),
                MuckPackRemoteRig.Bone(online, HumanBodyBones.LeftHand));
        }

        public void SetBlocking(bool value)
        {
            blocking = value;
        }

        private void Update()
        {
            Restore();
        }

        private void LateUpdate()
        {
            // When the arm should not be raised, the pose is undone and the weight drops to zero,
            // so the arm eases back in from idle later.
            if (player == null || !MuckPackRemoteGripPolicy.ShouldRaiseShieldArm(player.dead, player.disconnected, gameObject.activeInHierarchy))
            {
                Restore();
                weight = 0f;
                return;
            }
            // Both values move at 6 per second, so a change from 0 to 1 takes about a sixth of a
            // second.
            weight = Mathf.MoveTowards(weight, 1f, Time.deltaTime * 6f);
            blockBlend = Mathf.MoveTowards(blockBlend, blocking ? 1f : 0f, Time.deltaTime * 6f);
            overlay?.Apply(Blend(MuckPackRemoteShieldArmPose.UpperArm(false), MuckPackRemoteShieldArmPose.UpperArm(true)),
                Blend(MuckPackRemoteShieldArmPose.Forearm(false), MuckPackRemoteShieldArmPose.Forearm(true)),
                Blend(MuckPackRemoteShieldArmPose.Wrist(false), MuckPackRemoteShieldArmPose.Wrist(true)),
                weight);
        }

        /// <summary>
        /// blockBlend 0 gives the idle pose, 1 the blocking pose, and 0.5 the rotation halfway
        /// between them.
        /// </summary>
        private Quaternion Blend(Vector3 idle, Vector3 block)
        {
            return Quaternion.Slerp(Quaternion.Euler(idle), Quaternion.Euler(block), blockBlend);
        }

        private void Restore()
        {
            overlay?.Restore();
        }

        /// <summary>
        /// Resetting the weight makes the arm ease in again when the object is re-enabled.
        /// </summary>
        private void OnDisable() { Restore(); weight = 0f; }

        private void OnDestroy() { Restore(); }
    }
}
