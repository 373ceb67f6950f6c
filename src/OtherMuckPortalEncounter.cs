/*
 * Runs a boss projectile on the server host and applies its damage. When a tracked mob fires, the
 * Harmony spawn prefix replaces the game's spawn. Each accepted player's maximum HP is recorded
 * once per encounter in the shared static encounter, and a component is attached that takes over
 * the projectile's collision. On its first valid contact that component hits each eligible player
 * at most once, scaled by distance falloff, and spawns an effect whose own ImpactDamage is
 * switched off. The same file also holds an underwater music volume rule, a 27-int network
 * snapshot, a red night-flash light, and an obelisk model loader that builds bounds, colliders and
 * anchors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheOtherMuck
{
    /// <summary>
    /// Per-projectile gate: it admits one impact, then admits each victim id at most once within
    /// that impact.
    /// </summary>
    public sealed class OtherMuckMommyImpactGate
    {
        /// <summary>
        /// HashSet.Add returns false for an id already present, so a repeated id is refused.
        /// </summary>
        private readonly HashSet<int> victims = new HashSet<int>();
        private bool begun;

        /// <summary>
        /// Only the first call returns true, so later collision callbacks on the same projectile do
        /// nothing.
        /// </summary>
        public bool TryBegin() { if (begun) return false; begun = true; return true; }
        /// <summary>
        /// Short-circuit order matters. Add runs only after the begun, id and policy checks pass,
        /// so a player who fails the policy is not recorded as hit.
        /// </summary>
        public bool TryHit(int victim, bool host, bool live, bool accepted, float distance, float radius, bool direct)
        {
            return begun && victim >= 0
                && OtherMuckMommyDamagePolicy.CanHit(host,live,accepted,distance,radius,direct)
                && victims.Add(victim);
        }
    }

    public static class OtherMuckMommyDamageRuntime
    {
        /// <summary>
        /// A single encounter is shared by every projectile, and its baselines last until Reset.
        /// </summary>
        private static readonly OtherMuckMommyEncounterDamage encounter = new OtherMuckMommyEncounterDamage();
        /// <summary>
        /// Compared against unscaled time, so the 0.5 s throttle still advances while timeScale is
        /// 0.
        /// </summary>
        private static float nextCapture;
        /// <summary>
        /// Optional hook; when null, every player counts as accepted.
        /// </summary>
        public static Func<int,bool> IsAcceptedPlayer;
        /// <summary>
        /// Optional hook. When null, CaptureParticipants falls back to the local PlayerStatus or to
        /// 100 plus the powerup HP multiplier.
        /// </summary>
        public static Func<int,int> MaximumHealth;
        /// <summary>
        /// Clearing nextCapture lets the next Tick capture again at once.
        /// </summary>
        public static void Reset(){encounter.Reset();nextCapture=0f;}
        /// <summary>
        /// encounter.Begin is ignored while already active, so the difficulty is fixed by the first
        /// call. CaptureParticipants still runs on every call and adds players who joined later.
        /// </summary>
        public static void Begin()
        {
            if(!LocalClient.serverOwner || TheOtherMuckRuntime.State!=TheOtherMuckState.OtherBobSummoned)return;
            // Falls back to Normal difficulty when no game settings exist.
            encounter.Begin(GameManager.gameSettings!=null?GameManager.gameSettings.difficulty:GameSettings.Difficulty.Normal);
            CaptureParticipants();
        }
        public static void Tick()
        {
            // Throttles re-capture to at most once every 0.5 s of unscaled time, and only on the
            // host during the summoned state.
            if(!LocalClient.serverOwner || TheOtherMuckRuntime.State!=TheOtherMuckState.OtherBobSummoned || Time.unscaledTime<nextCapture)return;
            nextCapture=Time.unscaledTime+0.5f;Begin();
        }
        private static void CaptureParticipants()
        {
            if(Server.clients==null||GameManager.players==null||PowerupInventory.Instance==null)return;
            foreach(KeyValuePair<int,Client> owner in Server.clients)
            {
                Player player=owner.Value!=null?owner.Value.player:null;PlayerManager manager;
                if(player==null||player.powerups==null||!GameManager.players.TryGetValue(owner.Key,out manager)||manager==null||manager.disconnected)continue;
                bool accepted=IsAcceptedPlayer==null||IsAcceptedPlayer(owner.Key);if(!accepted)continue;
                // An identity of 0 is skipped. A positive stored maximum means the player was
                // already captured, so the first captured maximum stays frozen for the encounter.
                ulong identity=player.steamId.Value;if(identity==0||encounter.Maximum(identity)>0)continue;
                bool local=LocalClient.instance!=null&&owner.Key==LocalClient.instance.myId;
                // Example: no hook, a remote player, and an HP multiplier of 20 give a maximum of
                // 120. For the host's own player, PlayerStatus.maxHp is used instead.
                int maximum=MaximumHealth!=null?MaximumHealth(owner.Key):(local&&PlayerStatus.Instance!=null?PlayerStatus.Instance.maxHp:100+PowerupInventory.Instance.GetHpMultiplier(player.powerups));
                // The logged damage is at full falloff (1), which equals the stored baseline.
                if(encounter.TryCapture(identity,maximum))Debug.Log("[TheOtherMuck] Mommy damage snapshot: player="+owner.Key+", maxHP="+maximum+", directDamage="+encounter.Damage(identity,1f));
            }
        }
        /// <summary>
        /// Returns 0 for an identity not captured in this encounter.
        /// </summary>
        public static int FrozenMaximum(ulong identity)
        {
            return encounter.Maximum(identity);
        }
        public static int Damage(ulong identity,float falloff)
        {
            return encounter.Damage(identity,falloff);
        }
    }

    /// <summary>
    /// Added by the spawn prefix, which also sets Source. Its Collide replaces
    /// EnemyProjectile.OnCollisionEnter.
    /// </summary>
    internal sealed class OtherMuckMommyProjectile : MonoBehaviour
    {
        public Mob Source;
        private readonly OtherMuckMommyImpactGate gate=new OtherMuckMommyImpactGate();
        public void Collide(EnemyProjectile projectile,Collision other)
        {
            if(other==null||other.contactCount==0)return;int layer=other.gameObject.layer;
            // && binds tighter than ||, so these are two separate filters: ground contacts when
            // ground is ignored, and any layer other than Player or Object when only those count.
            if(projectile.ignoreGround&&layer==LayerMask.NameToLayer("Ground")||
               projectile.collideWithPlayerAndBuildOnly&&layer!=LayerMask.NameToLayer("Player")&&layer!=LayerMask.NameToLayer("Object"))return;
            // The gate is opened only after the layer filters, so filtered contacts do not use up
            // the single impact.
            if(!gate.TryBegin())return;
            Vector3 center=projectile.spawnPos!=null?projectile.spawnPos.position:transform.position;
            ImpactDamage hit=projectile.hitFx!=null?projectile.hitFx.GetComponentInChildren<ImpactDamage>(true):null;
            // A direct hit is a collider under a PlayerManager, or a Local-tagged object on the
            // Player layer, which matches only the host's own player below.
            PlayerManager directManager=other.collider.GetComponentInParent<PlayerManager>();
            bool directLocal=layer==LayerMask.NameToLayer("Player")&&other.gameObject.CompareTag("Local");
            Mob current;
            // The source mob must still be registered under its id as the same instance, still be
            // tracked, and gameplay must be active and not paused. Otherwise no one is damaged.
            bool live=Source!=null&&MobManager.Instance!=null&&MobManager.Instance.mobs.TryGetValue(Source.id,out current)&&current==Source&&TheOtherMuckRuntime.IsOtherBob(Source)&&TheOtherMuckRuntime.IsGameplayActive&&Time.timeScale>0f;
            // Damage is applied only on the host. Other peers skip straight to the effect and
            // destruction.
            if(LocalClient.serverOwner && live && GameManager.players!=null && Server.clients!=null && PowerupInventory.Instance!=null)
            foreach(KeyValuePair<int,PlayerManager> owner in GameManager.players)
            {
                PlayerManager manager=owner.Value;if(manager==null||manager.dead||manager.disconnected)continue;Client client;
                // Players who are dead, disconnected, at zero HP or missing powerups are skipped.
                if(!Server.clients.TryGetValue(owner.Key,out client)||client==null||client.player==null||client.player.dead||client.player.currentHp<=0||client.player.powerups==null)continue;
                bool local=LocalClient.instance!=null&&owner.Key==LocalClient.instance.myId;
                // For the host's own player, the PlayerMovement transform is measured rather than
                // the manager's.
                float distance=Vector3.Distance(local&&PlayerMovement.Instance!=null?PlayerMovement.Instance.transform.position:manager.transform.position,center);
                bool direct=directManager==manager||directLocal&&local;
                float radius=hit!=null?hit.radius:0f;
                bool accepted=OtherMuckMommyDamageRuntime.IsAcceptedPlayer==null||OtherMuckMommyDamageRuntime.IsAcceptedPlayer(owner.Key);
                if(!gate.TryHit(owner.Key,true,live,accepted,distance,radius,direct))continue;
                // An uncaptured player gets a maximum of 0 and a damage of 0, and is skipped
                // below.
                ulong identity=client.player.steamId.Value;int maximum=OtherMuckMommyDamageRuntime.FrozenMaximum(identity);
                // Full falloff applies for a direct hit, no ImpactDamage, or no distance decay.
                // Otherwise the first unit of distance is free, then falloff drops linearly.
                // Example: radius 6 and distance 4 give (6-3)/6 = 0.5. Distance ≤1 gives 1,
                // distance ≥ radius+1 gives 0, and a radius of 0 gives 0.
                float falloff=direct||hit==null||!hit.decreaseWithDistance?1f:radius>0f?Mathf.Clamp01((radius-Mathf.Clamp(distance-1f,0f,radius))/radius):0f;
                int targetDamage=OtherMuckMommyDamageRuntime.Damage(identity,falloff);
                if(targetDamage<=0)continue;
                // HP before the hit is kept so the actual loss can be measured after any reduction
                // inside Damage.
                Player target=client.player;int before=target.currentHp;target.Damage(targetDamage);
                // The hook's current maximum is used when it is positive; otherwise the frozen
                // maximum is used.
                int trueMaximum=OtherMuckMommyDamageRuntime.MaximumHealth!=null?OtherMuckMommyDamageRuntime.MaximumHealth(owner.Key):maximum;if(trueMaximum<=0)trueMaximum=maximum;
                // Shield is added to the denominator, and Max(1, …) avoids division by zero.
                // Example: 60 HP, maximum 100, shield 20 gives 0.5.
                float ratio=(float)target.currentHp/Mathf.Max(1,trueMaximum+PowerupInventory.Instance.GetShield(target.powerups));
                ServerSend.HitPlayer(owner.Key,targetDamage,Mathf.Clamp01(ratio),owner.Key,0,center);
                // Counts only HP actually lost, never negative.
                if(target.stats!=null&&target.stats.ContainsKey("DamageTaken"))target.stats["DamageTaken"]+=Math.Max(0,before-target.currentHp);
                Debug.Log("[TheOtherMuck] Mommy impact: player="+owner.Key+", maxHP="+maximum+", targetDamage="+targetDamage+", healthLost="+(before-target.currentHp));
            }
            // The effect is spawned only within hideFxDistance of the local camera. It runs on
            // every peer, not only the host.
            if(projectile.hitFx!=null && PlayerMovement.Instance!=null && PlayerMovement.Instance.playerCam!=null && Vector3.Distance(center,PlayerMovement.Instance.playerCam.position)<projectile.hideFxDistance)
            {
                // A near-zero contact normal falls back to the identity rotation, because
                // LookRotation needs a non-zero direction.
                Vector3 normal=other.GetContact(0).normal;GameObject effect=Instantiate(projectile.hitFx,center,normal.sqrMagnitude>0.001f?Quaternion.LookRotation(normal):Quaternion.identity);
                // Zero damage plus the marker component makes the patched Start and OnTriggerEnter
                // skip, so damage comes only from the loop above.
                foreach(ImpactDamage component in effect.GetComponentsInChildren<ImpactDamage>(true)){component.SetDamage(0);component.gameObject.AddComponent<OtherMuckMommyImpact>();}
            }
            // The projectile is destroyed after its one impact, whether or not anyone was hit.
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Marker component; its presence tells the ImpactDamage prefixes to skip the original.
    /// </summary>
    internal sealed class OtherMuckMommyImpact : MonoBehaviour { }

    [HarmonyLib.HarmonyPatch]
    internal static class OtherMuckMommyDamagePatches
    {
        /// <summary>
        /// Priority 800 (High) runs this prefix ahead of lower-priority prefixes. It returns true
        /// for other mobs so the original spawn runs, and false for tracked mobs so the original is
        /// replaced.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(ProjectileController),"SpawnMobProjectile")][HarmonyLib.HarmonyPrefix][HarmonyLib.HarmonyPriority(800)]
        private static bool Spawn(Vector3 spawnPos,Vector3 direction,float force,int itemId,int mobObjectId)
        {
            Mob mob;if(MobManager.Instance==null||!MobManager.Instance.mobs.TryGetValue(mobObjectId,out mob)||!TheOtherMuckRuntime.IsOtherBob(mob))return true;
            // Called on every shot, so the encounter starts on the first projectile and later
            // calls only capture new players.
            OtherMuckMommyDamageRuntime.Begin();InventoryItem item;
            // With no usable item prefab, nothing is spawned and the original is still skipped.
            if(ItemManager.Instance==null||!ItemManager.Instance.allItems.TryGetValue(itemId,out item)||item==null||item.prefab==null)return false;
            GameObject proj=UnityEngine.Object.Instantiate(item.prefab,spawnPos,direction.sqrMagnitude>0.001f?Quaternion.LookRotation(direction):Quaternion.identity);
            EnemyProjectile enemyProjectile=proj.GetComponent<EnemyProjectile>();
            if(enemyProjectile==null){UnityEngine.Object.Destroy(proj);Debug.LogError("[TheOtherMuck] Mommy projectile missing EnemyProjectile.");return false;}
            proj.AddComponent<OtherMuckMommyProjectile>().Source=mob;
            Rigidbody body=proj.GetComponent<Rigidbody>();
            // Force is scaled by the bow's projectile speed, and the spin is taken from the item's
            // rotation offset.
            if(body!=null){body.AddForce(direction*force*item.bowComponent.projectileSpeed);body.angularVelocity=item.rotationOffset;}
            Collider projectileCollider=proj.GetComponent<Collider>();
            // Every collider under the mob's root ignores the projectile, so it cannot hit its
            // shooter.
            if(projectileCollider!=null)foreach(Collider mobCollider in mob.transform.root.GetComponentsInChildren<Collider>())Physics.IgnoreCollision(mobCollider,projectileCollider,true);
            enemyProjectile.DisableCollider(item.bowComponent.colliderDisabledTime);
            // The stock damage is zeroed; hits go through the Collision prefix into Collide
            // instead.
            enemyProjectile.damage=0;return false;
        }
        [HarmonyLib.HarmonyPatch(typeof(EnemyProjectile),"OnCollisionEnter")][HarmonyLib.HarmonyPrefix]
        private static bool Collision(EnemyProjectile __instance,Collision other){OtherMuckMommyProjectile custom=__instance.GetComponent<OtherMuckMommyProjectile>();if(custom==null)return true;custom.Collide(__instance,other);return false;}
        [HarmonyLib.HarmonyPatch(typeof(ImpactDamage),"Start")][HarmonyLib.HarmonyPrefix]
        private static bool ImpactStart(ImpactDamage __instance){return __instance.GetComponent<OtherMuckMommyImpact>()==null;}
        [HarmonyLib.HarmonyPatch(typeof(ImpactDamage),"OnTriggerEnter")][HarmonyLib.HarmonyPrefix]
        private static bool ImpactTrigger(ImpactDamage __instance){return __instance.GetComponent<OtherMuckMommyImpact>()==null;}
    }

    /// <summary>
    /// Per-identity baselines of maximum HP and full damage, valid only between Begin and Reset.
    /// </summary>
    public sealed class OtherMuckMommyEncounterDamage
    {
        private readonly Dictionary<ulong,Baseline> players=new Dictionary<ulong,Baseline>();
        private sealed class Baseline{public int Maximum;public int Damage;}
        private bool active;private GameSettings.Difficulty difficulty;
        /// <summary>
        /// Returns false while active, which keeps the existing difficulty and baselines. A fresh
        /// Begin clears old baselines.
        /// </summary>
        public bool Begin(GameSettings.Difficulty value)
        {
            if(active)return false;
            active=true;difficulty=value;players.Clear();return true;
        }
        public void Reset(){active=false;players.Clear();}
        public bool TryCapture(ulong identity,int maximumHp)
        {
            // Rejects calls when inactive, identity 0, non-positive maximum, or an identity
            // already captured, so the first capture wins.
            if(!active||identity==0||maximumHp<=0||players.ContainsKey(identity))return false;
            // Full damage is computed once, at falloff 1, with the difficulty fixed at Begin.
            players.Add(identity,new Baseline{Maximum=maximumHp,Damage=OtherMuckMommyDamagePolicy.FinalDamage(difficulty,maximumHp,1f)});
            return true;
        }
        public int Maximum(ulong identity)
        {
            Baseline baseline;return players.TryGetValue(identity,out baseline)?baseline.Maximum:0;
        }
        public int Damage(ulong identity,float falloff)
        {
            Baseline baseline;
            // Returns 0 when inactive, when falloff fails the Finite check, or when the identity
            // has no baseline.
            if(!active||!OtherMuckTowerRoomPolicy.Finite(falloff)||!players.TryGetValue(identity,out baseline))return 0;
            // Falloff is clamped to [0,1], then rounded away from zero. Example: baseline 25 at
            // falloff 0.5 gives 12.5, which rounds to 13.
            return (int)Math.Round(baseline.Damage*Math.Max(0f,Math.Min(1f,falloff)),MidpointRounding.AwayFromZero);
        }
    }

    public static class OtherMuckMusicUnderwaterPolicy
    {
        public const float UnderwaterMusicGainMultiplier=1.65f;
        public const float VolumeTransitionSpeed=5f;
        public static float GetTargetVolume(float baseVolume,bool underwater)
        {
            float gain=underwater?UnderwaterMusicGainMultiplier:1f;
            // Negative input is treated as 0. Example: base 0.5 underwater gives 0.825; base 0.7
            // gives 1.155, clamped to 1.
            return Mathf.Clamp01(Mathf.Max(0f,baseVolume)*gain);
        }
    }
    /// <summary>
    /// Immutable state carried as ints. The constructor clamps counts to ≥0 and ids and wave index
    /// to ≥-1, and replaces an undefined gate state with Locked.
    /// </summary>
    public sealed class OtherMuckNetworkSnapshot
    {
        /// <summary>
        /// Matches the length of the ToInts array; its order must match the indices read in
        /// FromInts.
        /// </summary>
        public const int IntCount=27;
        public OtherMuckNetworkSnapshot(TheOtherMuckState state,int completedPillarMask,bool portalOpened,bool stormStarted,bool stormComplete,int finalArmyTotal,int finalArmyRemaining,int enteredPortalPlayers,int activePlayers,bool skiesCleared,bool balanceRestored,int smeagullMobId,int traderMobId,int restoredWaterHeightMillimeters,bool scalingReady=false,int medianOffenseMilli=0,int medianSustainMilli=0,int commonHpMilli=0,int commonDamageMilli=0,int nextFinalArmySlot=0,bool smeagullShielded=false,int smeagullWaveIndex=-1,OtherMuckTowerGateState gateState=OtherMuckTowerGateState.Locked,int gateGeneration=0,int milestoneElapsedMs=0,int openingElapsedMs=0,int gateRevision=0)
        {
            State=state;CompletedPillarMask=Math.Max(0,completedPillarMask);PortalOpened=portalOpened;StormStarted=stormStarted;StormComplete=stormComplete;FinalArmyTotal=Math.Max(0,finalArmyTotal);FinalArmyRemaining=Math.Max(0,finalArmyRemaining);EnteredPortalPlayers=Math.Max(0,enteredPortalPlayers);ActivePlayers=Math.Max(0,activePlayers);SkiesCleared=skiesCleared;BalanceRestored=balanceRestored;SmeagullMobId=Math.Max(-1,smeagullMobId);TraderMobId=Math.Max(-1,traderMobId);RestoredWaterHeightMillimeters=restoredWaterHeightMillimeters;ScalingReady=scalingReady;MedianOffenseMilli=Math.Max(0,medianOffenseMilli);MedianSustainMilli=Math.Max(0,medianSustainMilli);CommonHpMilli=Math.Max(0,commonHpMilli);CommonDamageMilli=Math.Max(0,commonDamageMilli);NextFinalArmySlot=Math.Max(0,nextFinalArmySlot);SmeagullShielded=smeagullShielded;SmeagullWaveIndex=Math.Max(-1,smeagullWaveIndex);GateState=Enum.IsDefined(typeof(OtherMuckTowerGateState),gateState)?gateState:OtherMuckTowerGateState.Locked;GateGeneration=Math.Max(0,gateGeneration);MilestoneElapsedMs=Math.Max(0,milestoneElapsedMs);OpeningElapsedMs=Math.Max(0,openingElapsedMs);GateRevision=Math.Max(0,gateRevision);
        }
        public TheOtherMuckState State{get;private set;}public int CompletedPillarMask{get;private set;}public bool PortalOpened{get;private set;}public bool StormStarted{get;private set;}public bool StormComplete{get;private set;}public int FinalArmyTotal{get;private set;}public int FinalArmyRemaining{get;private set;}public int EnteredPortalPlayers{get;private set;}public int ActivePlayers{get;private set;}public bool SkiesCleared{get;private set;}public bool BalanceRestored{get;private set;}public int SmeagullMobId{get;private set;}public int TraderMobId{get;private set;}public int RestoredWaterHeightMillimeters{get;private set;}public bool ScalingReady{get;private set;}public int MedianOffenseMilli{get;private set;}public int MedianSustainMilli{get;private set;}public int CommonHpMilli{get;private set;}public int CommonDamageMilli{get;private set;}public int NextFinalArmySlot{get;private set;}
        public bool SmeagullShielded{get;private set;}public int SmeagullWaveIndex{get;private set;}
        public OtherMuckTowerGateState GateState{get;private set;}public int GateGeneration{get;private set;}public int MilestoneElapsedMs{get;private set;}public int OpeningElapsedMs{get;private set;}public int GateRevision{get;private set;}
        /// <summary>
        /// Bools are sent as 1/0, and enums as their int values, in the order FromInts reads them.
        /// </summary>
        public int[]ToInts(){return new[]{(int)State,CompletedPillarMask,PortalOpened?1:0,StormStarted?1:0,StormComplete?1:0,FinalArmyTotal,FinalArmyRemaining,EnteredPortalPlayers,ActivePlayers,SkiesCleared?1:0,BalanceRestored?1:0,SmeagullMobId,TraderMobId,RestoredWaterHeightMillimeters,ScalingReady?1:0,MedianOffenseMilli,MedianSustainMilli,CommonHpMilli,CommonDamageMilli,NextFinalArmySlot,SmeagullShielded?1:0,SmeagullWaveIndex,(int)GateState,GateGeneration,MilestoneElapsedMs,OpeningElapsedMs,GateRevision};}
        /// <summary>
        /// Null input, fewer than 22 values, or an undefined state yields an Inactive default. With
        /// 22 to 26 values, the gate fields are defaulted: GateState is Opening when the mask value
        /// is ≥4, otherwise Locked, and the others are 0. Example: 22 values with mask 5 give
        /// Opening. Extra values beyond 27 are ignored.
        /// </summary>
        public static OtherMuckNetworkSnapshot FromInts(int[]values){if(values==null||values.Length<22||!Enum.IsDefined(typeof(TheOtherMuckState),values[0]))return new OtherMuckNetworkSnapshot(TheOtherMuckState.Inactive,0,false,false,false,0,0,0,0,false,false,-1,-1,0,false,0,0,0,0,0,false,-1,OtherMuckTowerGateState.Locked,0,0,0,0);return new OtherMuckNetworkSnapshot((TheOtherMuckState)values[0],values[1],values[2]!=0,values[3]!=0,values[4]!=0,values[5],values[6],values[7],values[8],values[9]!=0,values[10]!=0,values[11],values[12],values[13],values[14]!=0,values[15],values[16],values[17],values[18],values[19],values[20]!=0,values[21],values.Length>=IntCount?(OtherMuckTowerGateState)values[22]:(values[1]>=4?OtherMuckTowerGateState.Opening:OtherMuckTowerGateState.Locked),values.Length>=IntCount?values[23]:0,values.Length>=IntCount?values[24]:0,values.Length>=IntCount?values[25]:0,values.Length>=IntCount?values[26]:0);}
    }
    /// <summary>
    /// Awake creates a child directional red light at intensity 0 and schedules a flash 4.5–9 s
    /// ahead. Each LateUpdate zeroes the light and returns unless the night atmosphere is forced;
    /// otherwise it applies the atmosphere frame. A flash starts only when it is due and none is
    /// running. A flash is a 0.38 s sine pulse peaking at 1.35 at its midpoint, then it resets to 0
    /// and schedules the next one.
    /// </summary>
    internal sealed class OtherMuckNightAtmosphereController : MonoBehaviour{private Light redFlashLight;private float nextFlashAt;private Coroutine flashRoutine;private void Awake(){GameObject lightObject=new GameObject("Other Muck Red Flash Light");lightObject.transform.SetParent(transform,false);redFlashLight=lightObject.AddComponent<Light>();redFlashLight.type=LightType.Directional;redFlashLight.color=new Color(1f,0.08f,0.025f,1f);redFlashLight.intensity=0f;redFlashLight.transform.rotation=Quaternion.Euler(58f,36f,0f);ScheduleNextFlash();}private void LateUpdate(){if(!TheOtherMuckRuntime.ShouldForceOtherMuckNightAtmosphere()){if(redFlashLight!=null)redFlashLight.intensity=0f;return;}TheOtherMuckRuntime.ApplyOtherMuckNightAtmosphereFrame();if(Time.time>=nextFlashAt&&flashRoutine==null)flashRoutine=StartCoroutine(FlashRoutine());}private System.Collections.IEnumerator FlashRoutine(){float duration=0.38f,elapsed=0f;while(elapsed<duration){elapsed+=Time.deltaTime;float t=Mathf.Clamp01(elapsed/Mathf.Max(0.01f,duration));float pulse=Mathf.Sin(t*Mathf.PI);if(redFlashLight!=null)redFlashLight.intensity=pulse*1.35f;yield return null;}if(redFlashLight!=null)redFlashLight.intensity=0f;ScheduleNextFlash();flashRoutine=null;}private void ScheduleNextFlash(){nextFlashAt=Time.time+UnityEngine.Random.Range(4.5f,9f);}}
    public static class OtherMuckObeliskGlbLoader
    {
        public const string ResourceName="TheOtherMuck.Assets.AncientObelisk.glb";public const string RootNodeName="Cube";
        public static bool TryAttachToScaledParent(Transform parent){Bounds bounds;return TryAttachToScaledParent(parent,out bounds);}
        /// <summary>
        /// Returns false for a null parent or when the shared resource loader cannot instantiate
        /// the model.
        /// </summary>
        public static bool TryAttachToScaledParent(Transform parent,out Bounds localMeshBounds){localMeshBounds=new Bounds();if(parent==null||!OtherMuckDrainToiletGlbLoader.TryInstantiateResource(parent,ResourceName,RootNodeName,out GameObject root))return false;
            // Divides out the parent's scale so the model keeps its own size. Example: a parent
            // scale of 2 halves the root's local scale.
            Vector3 scale=parent.localScale;root.transform.localScale=Vector3.Scale(root.transform.localScale,new Vector3(SafeInverse(scale.x),SafeInverse(scale.y),SafeInverse(scale.z)));
            // The bounds are in parent-local space, built from the 8 corners of each mesh's
            // bounds; bits 0, 1 and 2 of the corner index pick the sign on x, y and z. Each corner
            // is mapped mesh→world→parent.
            bool hasBounds=false;foreach(MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true)){if(filter.sharedMesh==null)continue;Bounds meshBounds=filter.sharedMesh.bounds;Matrix4x4 meshToParent=parent.worldToLocalMatrix*filter.transform.localToWorldMatrix;for(int corner=0;corner<8;corner++){Vector3 point=meshBounds.center+Vector3.Scale(meshBounds.extents,new Vector3((corner&1)==0?-1f:1f,(corner&2)==0?-1f:1f,(corner&4)==0?-1f:1f));Vector3 local=meshToParent.MultiplyPoint3x4(point);if(!hasBounds){localMeshBounds=new Bounds(local,Vector3.zero);hasBounds=true;}else localMeshBounds.Encapsulate(local);}}
            root.AddComponent<OtherMuckObeliskGlowController>();
            // World bounds come from the renderers. Each mesh is moved to the Object layer, when
            // that layer exists, and its vertices are gathered in world space.
            List<Vector3> points=new List<Vector3>();Bounds meshWorldBounds=new Bounds();bool hasWorldBounds=false;int objectLayer=LayerMask.NameToLayer("Object");foreach(MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true)){if(filter.sharedMesh==null)continue;Renderer renderer=filter.GetComponent<Renderer>();if(renderer!=null){if(!hasWorldBounds){meshWorldBounds=renderer.bounds;hasWorldBounds=true;}else meshWorldBounds.Encapsulate(renderer.bounds);}if(objectLayer>=0)filter.gameObject.layer=objectLayer;foreach(Vector3 vertex in filter.sharedMesh.vertices)points.Add(filter.transform.TransformPoint(vertex));
                // Each mesh gets a solid box matching its local mesh bounds.
                BoxCollider collider=filter.gameObject.AddComponent<BoxCollider>();collider.center=filter.sharedMesh.bounds.center;collider.size=filter.sharedMesh.bounds.size;collider.isTrigger=false;}
            // The beam origin is placed at the TopCenter of all world vertices.
            GameObject origin=new GameObject("AncientPillarBeamOrigin");origin.transform.SetParent(root.transform,false);origin.transform.position=OtherMuckPillarPresentationPolicy.TopCenter(points);
            // These steps run only when some renderer supplied world bounds. The reward anchor
            // sits 2.5 units past the max x and 1.5 above the base. The parent's BoxCollider is
            // refit to the world bounds, with each size divided by the parent's lossy scale.
            if(hasWorldBounds){GameObject anchor=new GameObject("AncientPillarPromptAnchor");anchor.transform.SetParent(parent,false);anchor.transform.position=OtherMuckPillarPresentationPolicy.PromptPosition(meshWorldBounds);GameObject reward=new GameObject("AncientPillarRewardAnchor");reward.transform.SetParent(parent,false);reward.transform.position=new Vector3(meshWorldBounds.max.x+2.5f,meshWorldBounds.min.y+1.5f,meshWorldBounds.center.z);BoxCollider parentCollider=parent.GetComponent<BoxCollider>();if(parentCollider!=null){parentCollider.center=parent.InverseTransformPoint(meshWorldBounds.center);parentCollider.size=new Vector3(meshWorldBounds.size.x/Mathf.Abs(parent.lossyScale.x),meshWorldBounds.size.y/Mathf.Abs(parent.lossyScale.y),meshWorldBounds.size.z/Mathf.Abs(parent.lossyScale.z));}}
            return true;}
        /// <summary>
        /// Scales near zero return 1 instead of a huge or infinite inverse.
        /// </summary>
        private static float SafeInverse(float value){return Mathf.Abs(value)>1e-4f?1f/value:1f;}
    }
}
