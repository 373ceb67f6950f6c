/*
 * Runs a host-driven blast from the tower summit and applies its network messages on every client.
 * BindTower records the tower and summit point. Begin, on the server owner only, starts
 * BlastSequence on a new controller object. BlastSequence broadcasts a charge message, waits the
 * charge time, then damages and launches each eligible player and sends one pipe-separated payload
 * per player. ApplyBlast decodes these payloads: a negative target id shows the fireball, and a
 * payload for the local player starts a transfer. Generation counters and the protection maps are
 * shared state that only Reset clears.
 */
using HarmonyLib;using System;using System.Collections;using System.Collections.Generic;using System.Globalization;using System.Linq;using UnityEngine;
namespace TheOtherMuck{internal static class OtherMuckSummitRuntime{static Transform tower;static Vector3 summit;static OtherMuckSummitTransfer localTransfer;static GameObject controller;static Action pendingSpawn;public static Action<string> NetworkBlastBroadcast{get;set;}
 /// <summary>
 /// Generation whose charge effect was already shown here, so a repeated charge message does not
 /// create a second fireball; -1 means none.
 /// </summary>
 static int lastBlastGeneration=-1;
 /// <summary>
 /// Generation whose launch the local player already started, so each generation launches the local
 /// player at most once.
 /// </summary>
 static int lastTransferGeneration=-1;
 /// <summary>
 /// Time the charge began locally; ApplyBlast passes the time since then to CanReceiveTransfer.
 /// Negative infinity makes that elapsed time infinite until a charge is seen.
 /// </summary>
 static float chargeReceivedAt=float.NegativeInfinity;

 /// <summary>
 /// Keyed by Steam identity value: the time until which a launched player counts as protected.
 /// </summary>
 static readonly Dictionary<ulong,float> ProtectedUntil=new Dictionary<ulong,float>();
 /// <summary>
 /// Death count recorded at launch. Protection ends as soon as the player's death count changes.
 /// </summary>
 static readonly Dictionary<ulong,int> ProtectedDeaths=new Dictionary<ulong,int>();
 static OtherMuckSummitFireballEffect activeEffect;
 public static bool LocalTransferActive=>localTransfer!=null;
 /// <summary>
 /// Expired entries stay in the map, so this compares every stored deadline against the current
 /// time.
 /// </summary>
 public static bool AnyTransferActive=>ProtectedUntil.Values.Any(until=>Time.time<until);
 public static bool IsProtected(ulong identity)
 {
  float until;
  // Protection needs the summoned state, an unexpired deadline and both player tables.
  if(TheOtherMuckRuntime.State!=TheOtherMuckState.OtherBobSummoned||!ProtectedUntil.TryGetValue(identity,out until)||Time.time>=until||Server.clients==null||GameManager.players==null)return false;
  // Finds the client with this identity, then requires the PlayerManager under the same key to be
  // alive, connected and at the recorded death count.
  foreach(KeyValuePair<int,Client> entry in Server.clients)
  {
   if(entry.Value?.player is null||entry.Value.player.steamId.Value!=identity)continue;
   PlayerManager manager;
   if(GameManager.players.TryGetValue(entry.Key,out manager)&&manager!=null&&!manager.dead&&!manager.disconnected&&ProtectedDeaths.TryGetValue(identity,out int protectedDeath)&&manager.deaths==protectedDeath)return true;
  }
  return false;
 }

 public static void BindTower(Transform root,Vector3 origin){tower=root;summit=origin;}
 public static bool TryTeleportToSummit()
 {
  PlayerMovement player=PlayerMovement.Instance;
  if(tower==null||player==null||player.dead||TheOtherMuckRuntime.State!=TheOtherMuckState.OnOtherMuck)return false;
  Rigidbody body=player.GetRb();
  Collider collider=player.GetComponent<Collider>();
  if(body==null||collider==null)return false;
  Bounds bounds=collider.bounds;
  // The collider is approximated by a capsule. For extents (0.5, 1, 0.5), radius is 0.5, half is
  // 1, and the capsule ends sit 0.5 above and below the centre.
  float radius=Mathf.Max(bounds.extents.x,bounds.extents.z);
  float half=Mathf.Max(radius,bounds.extents.y);
  // Offset from the rigidbody position to the collider centre, so the collider centre, not the
  // body origin, lands on the chosen point.
  Vector3 offset=bounds.center-body.position;
  // Tries the summit point first, then four points 3 units away.
  foreach(Vector3 sample in new[]{Vector3.zero,Vector3.forward*3,Vector3.back*3,Vector3.right*3,Vector3.left*3})
  {
   // The ray starts 4 above the sample and runs 12 down, covering 4 above to 8 below it.
   RaycastHit[] hits=Physics.RaycastAll(summit+sample+Vector3.up*4,Vector3.down,12,~0,QueryTriggerInteraction.Ignore);
   foreach(RaycastHit hit in hits.OrderBy(h=>h.distance))
   {
    // Skips surfaces steeper than about 45 degrees (normal.y below 0.7) and anything not under the
    // tower.
    if(hit.normal.y<0.7f||!hit.transform.IsChildOf(tower))continue;
    // Lifting the centre by half plus 0.15 leaves a 0.15 gap under the capsule.
    Vector3 center=hit.point+Vector3.up*(half+0.15f);
    Vector3 lowCapsule=center-Vector3.up*(half-radius);
    Vector3 highCapsule=center+Vector3.up*(half-radius);
    Collider[] overlaps=Physics.OverlapCapsule(lowCapsule,highCapsule,radius,~0,QueryTriggerInteraction.Ignore);
    // Any overlap not belonging to the player rejects this spot, and the next hit or sample is
    // tried.
    if(overlaps.Any(c=>c!=null&&!c.transform.IsChildOf(player.transform)))continue;
    body.isKinematic=false;
    body.position=center-offset;
    body.velocity=Vector3.zero;
    player.grounded=false;
    // Zeroes the private fallSpeed field by reflection; if the field is not found, the call is
    // skipped.
    AccessTools.Field(typeof(PlayerMovement),"fallSpeed")?.SetValue(player,0f);
    Debug.Log("[TheOtherMuck] Debug summit teleport="+body.position);
    return true;
   }
  }
  return false;
 }

 public static void Reset(){if(localTransfer!=null)UnityEngine.Object.Destroy(localTransfer.gameObject);if(controller!=null)UnityEngine.Object.Destroy(controller);if(activeEffect!=null)UnityEngine.Object.Destroy(activeEffect.gameObject);activeEffect=null;pendingSpawn=null;localTransfer=null;controller=null;tower=null;ProtectedUntil.Clear();lastBlastGeneration=-1;lastTransferGeneration=-1;ProtectedDeaths.Clear();chargeReceivedAt=float.NegativeInfinity;}

 public static bool Begin(Action spawn)
 {
  // controller is only cleared by Reset, so one blast runs per Reset.
  if(!LocalClient.serverOwner||tower==null||controller!=null)return false;
  pendingSpawn=spawn;
  controller=new GameObject("Other Muck Summit Blast");
  controller.AddComponent<OtherMuckSummitBlastController>().Begin();
  return true;
 }

 internal static IEnumerator BlastSequence()
 {
  // The generation is captured once so every payload of this blast carries the same value.
  int generation=OtherMuckTowerGateRuntime.Owner.Generation;
  lastBlastGeneration=generation;
  chargeReceivedAt=Time.time;
  Vector3 impact=summit+Vector3.up*6;
  Vector3 origin=PlayerMovement.Instance!=null&&PlayerMovement.Instance.playerCam!=null?PlayerMovement.Instance.playerCam.forward:Vector3.forward;
  Vector3 skyOrigin=OtherMuckSummitPolicy.MeteorOrigin(impact,origin);
  // The charge message uses target -1, identity 0 and deaths -1. Receivers read its start as the
  // effect position and its exit as the sky origin.
  Broadcast(Encode(generation,-1,0,-1,impact,skyOrigin,impact));
  CreateEffect(impact,skyOrigin);
  yield return new WaitForSeconds(OtherMuckSummitPolicy.ChargeSeconds);
  // If the state or tables changed during the wait, the sequence ends and the pending spawn never
  // runs.
  if(tower==null||TheOtherMuckRuntime.State!=TheOtherMuckState.OtherBobSummoned||Server.clients==null||GameManager.players==null)yield break;
  if(activeEffect!=null)activeEffect.Impact();
  // pendingSpawn is cleared before it is invoked, so it runs at most once.
  Action spawn=pendingSpawn;pendingSpawn=null;spawn?.Invoke();
  Bounds towerBounds=OtherMuckTowerGeometry.WorldBounds(tower);
  // Ordering by player id keeps the launch order the same on every run.
  foreach(KeyValuePair<int,PlayerManager> entry in GameManager.players.OrderBy(pair=>pair.Key))
  {
   PlayerManager manager=entry.Value;
   if(manager==null||!Server.clients.TryGetValue(entry.Key,out Client client)||client?.player is null)continue;
   // For the host's own player, the position comes from PlayerMovement instead of the manager
   // transform.
   Vector3 position=LocalClient.instance!=null&&LocalClient.instance.myId==entry.Key&&PlayerMovement.Instance!=null?PlayerMovement.Instance.transform.position:manager.transform.position;
   // If no acceptance callback is set, the player counts as accepted.
   bool encounterAccepted=OtherMuckMommyDamageRuntime.IsAcceptedPlayer?.Invoke(entry.Key)??true;
   // Eligibility takes the alive flag, the acceptance, the horizontal distance from the summit and
   // the height above it.
   if(!OtherMuckSummitPolicy.Eligible(!manager.dead&&!manager.disconnected&&!client.player.dead,encounterAccepted,Vector3.ProjectOnPlane(position-summit,Vector3.up).magnitude,position.y-summit.y))continue;
   Vector3 impulse=OtherMuckSummitPolicy.LaunchVelocityChange(position,towerBounds.center,entry.Key,Vector3.zero);
   // Falls back to FrozenMaximum when no maximum-health callback is set; a maximum of zero or less
   // skips the player.
   int maximum=OtherMuckMommyDamageRuntime.MaximumHealth?.Invoke(entry.Key)??OtherMuckMommyDamageRuntime.FrozenMaximum(client.player.steamId.Value);
   if(maximum<=0)continue;
   int damage=OtherMuckSummitPolicy.Damage(maximum,client.player.currentHp);
   // The hit carries the remaining health fraction, e.g. 30 of 100 gives 0.3.
   if(damage>0){client.player.Damage(damage);ServerSend.HitPlayer(entry.Key,damage,Mathf.Clamp01((float)client.player.currentHp/maximum),entry.Key,0,summit);}
   ProtectedUntil[client.player.steamId.Value]=Time.time+OtherMuckSummitPolicy.ChargeSeconds;
   ProtectedDeaths[client.player.steamId.Value]=manager.deaths;
   string payload=Encode(generation,entry.Key,client.player.steamId.Value,manager.deaths,position,impulse,towerBounds.center);
   // The host applies each payload too, but ApplyBlast only acts when the target is the local
   // player.
   Broadcast(payload);ApplyBlast(payload);
   Debug.Log("[TheOtherMuck] Summit launch player="+entry.Key+" damage="+damage+" start="+position+" impulse="+impulse);
  }
 }

 static void Broadcast(string payload){NetworkBlastBroadcast?.Invoke(payload);}

 /// <summary>
 /// Produces 13 fields: four integers, then nine floats in round-trip "R" format with invariant
 /// culture, so they parse back exactly in any locale.
 /// </summary>
 static string Encode(int generation,int playerId,ulong identity,int deaths,Vector3 start,Vector3 exit,Vector3 landing)
 {
  CultureInfo culture=CultureInfo.InvariantCulture;
  return generation+"|"+playerId+"|"+identity+"|"+deaths+"|"+string.Join("|",
   start.x.ToString("R",culture),start.y.ToString("R",culture),start.z.ToString("R",culture),
   exit.x.ToString("R",culture),exit.y.ToString("R",culture),exit.z.ToString("R",culture),
   landing.x.ToString("R",culture),landing.y.ToString("R",culture),landing.z.ToString("R",culture));
 }

 public static void ApplyBlast(string payload)
 {
  // A null payload becomes one empty field and fails the length check.
  string[] parts=(payload??"").Split('|');
  // Payloads from any generation other than the gate owner's current one are dropped.
  if(parts.Length!=13||!int.TryParse(parts[0],out int generation)||generation!=OtherMuckTowerGateRuntime.Owner.Generation||!int.TryParse(parts[1],out int targetId)||!ulong.TryParse(parts[2],out ulong identity)||!int.TryParse(parts[3],out int deaths))return;
  float[] coordinates=new float[9];
  // Rejects NaN and infinite coordinates, which could not place the effect or build a valid
  // impulse.
  for(int i=0;i<coordinates.Length;i++){if(!float.TryParse(parts[4+i],NumberStyles.Float,CultureInfo.InvariantCulture,out coordinates[i])||float.IsNaN(coordinates[i])||float.IsInfinity(coordinates[i]))return;}
  if(targetId<0)
  {
   if(lastBlastGeneration==generation||TheOtherMuckRuntime.State!=TheOtherMuckState.OtherBobSummoned)return;
   lastBlastGeneration=generation;
   chargeReceivedAt=Time.time;
   CreateEffect(new Vector3(coordinates[0],coordinates[1],coordinates[2]),new Vector3(coordinates[3],coordinates[4],coordinates[5]));
   return;
  }
  // The target must be the local player by id and Steam identity (0 when SteamManager is absent),
  // with no transfer already running. The policy then weighs state, liveness, unchanged deaths,
  // time since charge and distance from the sent start.
  if(LocalClient.instance==null||targetId!=LocalClient.instance.myId||identity!=(SteamManager.Instance!=null?SteamManager.Instance.PlayerSteamId.Value:0)||PlayerMovement.Instance==null||PlayerStatus.Instance==null||PlayerMovement.Instance.dead||localTransfer!=null||tower==null||lastTransferGeneration==generation||GameManager.players==null||!GameManager.players.TryGetValue(targetId,out PlayerManager localManager)||localManager==null||!OtherMuckSummitPolicy.CanReceiveTransfer(TheOtherMuckRuntime.State==TheOtherMuckState.OtherBobSummoned,!localManager.dead&&!localManager.disconnected,localManager.deaths==deaths,Time.time-chargeReceivedAt,Vector3.Distance(PlayerMovement.Instance.transform.position,new Vector3(coordinates[0],coordinates[1],coordinates[2]))))return;
  Vector3 impulse=new Vector3(coordinates[3],coordinates[4],coordinates[5]);
  if(!OtherMuckSummitPolicy.ValidLaunch(impulse))return;
  if(activeEffect!=null)activeEffect.Impact();
  // Marks the generation before the transfer starts, so a duplicate payload is refused.
  lastTransferGeneration=generation;
  localTransfer=new GameObject("Other Muck Summit Collision Clearance").AddComponent<OtherMuckSummitTransfer>();
  localTransfer.Begin(PlayerMovement.Instance,tower,impulse);
 }

 static void CreateEffect(Vector3 position,Vector3 origin)
 {
  GameObject name=new GameObject("Other Muck Summit Fireball Effect");
  name.transform.position=position;
  activeEffect=name.AddComponent<OtherMuckSummitFireballEffect>();
  activeEffect.Initialize(position,origin);
 }

 /// <summary>
 /// A MonoBehaviour is needed to run the coroutine; destroying the controller in Reset stops it.
 /// </summary>
 sealed class OtherMuckSummitBlastController:MonoBehaviour{public void Begin(){StartCoroutine(BlastSequence());}}}}
