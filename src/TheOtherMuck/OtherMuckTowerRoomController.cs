/*
 * Drives a tower room boss. The controller binds a mob to a room anchor, gives it a navmesh built
 * for that room and keeps it holding while its confirmed boss state is dormant. Once awake, the
 * server owner steers it every quarter second toward the nearest living player, clamped inside the
 * room. Harmony patches mute the game's own movement for these mobs, block behaviour and attacks
 * while dormant and restrict targets to living players. They also report hits and kills to
 * OtherMuckTowerRoomRuntime, which later feeds confirmed state back through ApplyConfirmed.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Object=UnityEngine.Object;
namespace TheOtherMuck{
public static class OtherMuckTowerRoomBossPolicy{
 public static bool CanRunAi(bool host,bool awakened,bool defeated)=>host&&awakened&&!defeated;
 public static bool CanSelectCombatTarget(bool awakened,bool defeated,bool livingTarget)=>awakened&&!defeated&&livingTarget;
 /// <summary>
 /// Fires only on the sleeping-to-awake transition, and only when the mob is not defeated, knocked,
 /// unready or in an attack that stops it.
 /// </summary>
 public static bool ShouldReleaseDormancy(bool previouslyAwake,bool awake,bool defeated,bool attacking,bool stopOnAttack,bool knocked,bool ready)=>!previouslyAwake&&awake&&!defeated&&!(attacking&&stopOnAttack)&&!knocked&&ready;
 /// <summary>
 /// A negative id means no target, so it never resolves.
 /// </summary>
 public static bool CanResolveTarget(int targetId,bool livingTargetExists)=>targetId>=0&&livingTargetExists;
}
sealed class OtherMuckTowerRoomBossController:MonoBehaviour{
 /// <summary>
 /// surface and data are the room navmesh this component owns and removes in OnDestroy;
 /// nextMovement is the earliest time the next steering pass may run.
 /// </summary>
 Mob mob;OtherMuckTowerRoomAnchor anchor;OtherMuckTowerBossState state;UnityEngine.AI.NavMeshDataInstance surface;UnityEngine.AI.NavMeshData data;float nextMovement;
 public int Generation{get;private set;}
 public int Room{get;private set;}
 /// <summary>
 /// A boss with no confirmed state yet counts as dormant.
 /// </summary>
 public bool IsDormant=>state==null||!state.Awakened||state.Defeated;
 public void Bind(Mob target,int generation,int room,OtherMuckTowerRoomAnchor location){
  mob=target;Generation=generation;Room=room;anchor=location;
  var agent=mob.agent;
  if(agent!=null){
   // The navmesh is baked for an agent 1.4 times larger than the mob's own, and Build only ever
   // widens the type's settings.
   data=OtherMuckTowerRoomNavigation.Build(anchor,agent.agentTypeID,agent.radius*1.4f,agent.height*1.4f);
   if(data!=null)surface=UnityEngine.AI.NavMesh.AddNavMeshData(data);
   // A mob already inside the room keeps its spot; otherwise it goes to the authored boss
   // position.
   var placement=anchor.Interior.Contains(mob.transform.position)?mob.transform.position:anchor.BossPosition;
   // The agent is disabled while the transform moves so it does not pull the mob back, then Warp
   // snaps it onto the new mesh. A failure is only logged.
   agent.enabled=false;mob.transform.position=placement;agent.enabled=true;
   if(!agent.Warp(placement))Debug.LogWarning("[TheOtherMuck] Room boss could not bind to authored floor: "+room);
  }
  // The mob starts held until confirmed state wakes it.
  Hold();
 }
 public void ApplyConfirmed(OtherMuckTowerBossState confirmed){
  // wasAwake must be read before state is replaced; the stored copy keeps later changes to the
  // caller's object out.
  bool wasAwake=state!=null&&state.Awakened;state=confirmed.Copy();
  if(IsDormant){Hold();return;}
  // Unstops the agent only on the first wake and only when the agent is on a mesh.
  if(OtherMuckTowerRoomBossPolicy.ShouldReleaseDormancy(wasAwake,state.Awakened,state.Defeated,mob.IsAttacking(),mob.stopOnAttack,mob.knocked,mob.ready)&&mob.agent!=null&&mob.agent.enabled&&mob.agent.isOnNavMesh)mob.agent.isStopped=false;
 }
 /// <summary>
 /// Target id -1 is the no-target value that CanResolveTarget rejects.
 /// </summary>
 void Hold(){if(mob==null)return;mob.target=null;mob.targetPlayerId=-1;if(mob.agent!=null&&mob.agent.enabled&&mob.agent.isOnNavMesh){mob.agent.isStopped=true;mob.agent.ResetPath();}}
 void Update(){
  // Cancels any pending SyncFindNextPosition invoke every frame, alongside the Movement patch, so
  // the stock wandering never resumes.
  if(mob==null)return;var servered=mob.GetComponent<MobServer>();if(servered!=null)servered.CancelInvoke("SyncFindNextPosition");
  if(IsDormant){Hold();return;}
  // Only the server owner steers, never while paused, and at most once per .25 seconds.
  if(!LocalClient.serverOwner||Time.timeScale<=0f||Time.time<nextMovement)return;
  nextMovement=Time.time+.25f;PlayerManager chosen=null;float best=float.PositiveInfinity;
  if(GameManager.players!=null)foreach(var candidate in GameManager.players.Values){
   if(!OtherMuckTowerRoomBossPolicy.CanSelectCombatTarget(state.Awakened,state.Defeated,candidate!=null&&!candidate.dead&&!candidate.disconnected))continue;
   // Compares squared distances to pick the nearest eligible player.
   var d=(candidate.transform.position-transform.position).sqrMagnitude;if(d<best){chosen=candidate;best=d;}}
  // Sends the target even when none is found, so clients receive -1 and clear theirs.
  mob.target=chosen==null?null:chosen.transform;mob.targetPlayerId=chosen==null?-1:chosen.id;ServerSend.SendMobTarget(mob.id,mob.targetPlayerId);
  var agent=mob.agent;if(agent==null||!agent.enabled||!agent.isOnNavMesh)return;
  if(chosen==null){agent.ResetPath();return;}
  // Leaves the current path alone while the mob attacks with stopOnAttack, is knocked or is not
  // ready.
  if(mob.IsAttacking()&&mob.stopOnAttack||mob.knocked||!mob.ready)return;
  // The padding is at least 3 units. With a room x range of 0 to 20 and agent radius .5, pad =
  // max(3, 1.7) = 3, so x is clamped to 3 through 17. y is pinned to the boss floor.
  var destination=chosen.transform.position;var pad=Mathf.Max(3f,agent.radius*1.4f+1f);
  destination.x=Mathf.Clamp(destination.x,anchor.Interior.min.x+pad,anchor.Interior.max.x-pad);
  destination.z=Mathf.Clamp(destination.z,anchor.Interior.min.z+pad,anchor.Interior.max.z-pad);destination.y=anchor.BossPosition.y;
  agent.isStopped=false;mob.SetDestination(destination);ServerSend.MobSetDestination(mob.id,destination);
 }
 /// <summary>
 /// A hit counts as damage, not a living entry, when waking the room through the runtime.
 /// </summary>
 public void TookDamage(){if(LocalClient.serverOwner)OtherMuckTowerRoomRuntime.Awaken(Generation,Room,false,true);}
 public void Defeated(){if(LocalClient.serverOwner)OtherMuckTowerRoomRuntime.Defeated(Generation,Room,mob.id);}
 void OnDestroy(){if(surface.valid)surface.Remove();if(data!=null)Object.Destroy(data);}
}
/// <summary>
/// A prefix returning false skips the original method.
/// </summary>
[HarmonyPatch]
static class OtherMuckTowerRoomBossPatches{
 /// <summary>
 /// Stock movement is skipped for every controlled mob, awake or not.
 /// </summary>
 [HarmonyPatch(typeof(MobServer),"SyncFindNextPosition")][HarmonyPrefix]static bool Movement(MobServer __instance)=>__instance.GetComponent<OtherMuckTowerRoomBossController>()==null;
 /// <summary>
 /// Behaviour and Attack run for ordinary mobs and for controlled mobs that are awake.
 /// </summary>
 [HarmonyPatch(typeof(MobServerEnemy),"Behaviour")][HarmonyPrefix]static bool Behaviour(MobServerEnemy __instance)=>__instance.GetComponent<OtherMuckTowerRoomBossController>()==null||!__instance.GetComponent<OtherMuckTowerRoomBossController>().IsDormant;
 [HarmonyPatch(typeof(Mob),"Attack")][HarmonyPrefix]static bool Attack(Mob __instance)=>__instance.GetComponent<OtherMuckTowerRoomBossController>()==null||!__instance.GetComponent<OtherMuckTowerRoomBossController>().IsDormant;
 [HarmonyPatch(typeof(Mob),"SetTarget")][HarmonyPrefix]static bool SetTarget(Mob __instance,int targetId){
  // Also covers bosses the runtime knows about but that have no controller yet.
  if(__instance.GetComponent<OtherMuckTowerRoomBossController>()==null&&!OtherMuckTowerRoomRuntime.IsRoomBoss(__instance.id))return true;
  bool exists=GameManager.players!=null&&GameManager.players.TryGetValue(targetId,out var candidate)&&candidate!=null&&!candidate.dead&&!candidate.disconnected;
  // A boss may only target an existing player who is neither dead nor disconnected. Any other id
  // clears the target and its path, and the original SetTarget is skipped.
  if(OtherMuckTowerRoomBossPolicy.CanResolveTarget(targetId,exists))return true;
  __instance.target=null;__instance.targetPlayerId=-1;if(__instance.agent!=null&&__instance.agent.enabled&&__instance.agent.isOnNavMesh)__instance.agent.ResetPath();return false;
 }
 [HarmonyPatch(typeof(HitableMob),"ExecuteHit")][HarmonyPostfix]static void Damage(HitableMob __instance)=>__instance.GetComponent<OtherMuckTowerRoomBossController>()?.TookDamage();
 /// <summary>
 /// As a prefix, Defeated reports the kill before the original OnKill runs.
 /// </summary>
 [HarmonyPatch(typeof(HitableMob),"OnKill")][HarmonyPrefix]static void Kill(HitableMob __instance)=>__instance.GetComponent<OtherMuckTowerRoomBossController>()?.Defeated();
 /// <summary>
 /// After every spawn the runtime, if present, gets the chance to bind any new boss mobs.
 /// </summary>
 [HarmonyPatch(typeof(MobSpawner),"SpawnMob")][HarmonyPostfix]static void Spawned()=>OtherMuckTowerRoomRuntime.Instance?.BindBosses();
}
}
