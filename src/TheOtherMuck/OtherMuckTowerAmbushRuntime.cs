/*
 * Spawns small groups of hostile mobs that drop from the sky onto a tower's spiral ramp as living
 * players reach each of six floor sections. This runs on the server owner once the tower gate is
 * open. Initialize finds the ramp mesh and collider and places six anchors on the ramp floor.
 * Update retries setup until those anchors exist, then polls players and uses the policy's
 * one-shot latches so each section fires once. SpawnPending spawns members through the game's
 * spawner, and BindSpawned attaches the ambush component, which builds a ramp NavMesh per agent
 * type, animates the fall and steers the mob toward the nearest player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace TheOtherMuck
{
    /// <summary>
    /// Holds six one-shot group latches plus pure helpers for anchor height, group size, the fall
    /// curve and mob-name filtering. The latch methods reject any group outside 0–5.
    /// </summary>
    public sealed class OtherMuckTowerAmbushPolicy
    {
        public const float DropHeight = 24f;
        /// <summary>
        /// Set only by the TryTrigger methods and never cleared, so each group fires at most once
        /// per policy instance.
        /// </summary>
        private readonly bool[] triggered = new bool[6];
        /// <summary>
        /// A separate latch used only by TryPlayCue, independent of the trigger flags.
        /// </summary>
        private readonly bool[] cues = new bool[6];
        /// <summary>
        /// Gives the anchor's height as a fraction of ramp height. Group 0 sits at 0.20 rather than
        /// 1/7; group 1 gives 2/7≈0.286 and group 5 gives 6/7≈0.857.
        /// </summary>
        public static float AnchorFraction(int group) { return group == 0 ? .20f : (group + 1) / 7f; }
        public static bool CanStartAmbushes(OtherMuckTowerGateState state) { return state == OtherMuckTowerGateState.Open; }
        public bool IsTriggered(int group) { return group >= 0 && group < 6 && triggered[group]; }
        public static Vector3 SkySpawn(Vector3 floor) { return floor + Vector3.up * DropHeight; }
        /// <summary>
        /// Returns true only on the first call for a valid group.
        /// </summary>
        public bool TryPlayCue(int group) { if (group < 0 || group >= 6 || cues[group]) { return false; } cues[group] = true; return true; }
        /// <summary>
        /// Accepts a horizontal distance in [0, width] and a vertical offset of at least 0 for
        /// group 0, or at least -12 for the other groups. There is no upper vertical bound, so a
        /// player above the anchor still counts, and the latch is set only on success.
        /// </summary>
        public bool TryTriggerReachedSection(int group, bool host, bool living, float horizontal, float vertical, float width)
        { if (group < 0 || group >= 6 || triggered[group] || !host || !living || !OtherMuckTowerRoomPolicy.Finite(horizontal) || !OtherMuckTowerRoomPolicy.Finite(vertical) || !OtherMuckTowerRoomPolicy.Finite(width) || width <= 0f || horizontal < 0f || horizontal > width || vertical < (group == 0 ? 0f : -12f)) { return false; } triggered[group]=true; return true; }
        /// <summary>
        /// Free fall with g=9.81, clamped at the floor, with negative time treated as 0. For
        /// example, a start of 124 over a floor of 100 gives 119.1 after 1 s and reaches the floor
        /// at about 2.21 s.
        /// </summary>
        public static float FallHeight(float start,float floor,float seconds){float t=Math.Max(0f,seconds),h=start-.5f*9.81f*t*t;return Math.Max(floor,h);} 
        /// <summary>
        /// Groups 0–2 get 2 members, groups 3–5 get 3, and out-of-range groups get 0.
        /// </summary>
        public static int GroupSize(int group) { return group < 0 || group >= 6 ? 0 : (group >= 3 ? 3 : 2); }
        /// <summary>
        /// Accepts non-empty names containing "Dave" or "Goblin" in any case, or exactly "Wolf" in
        /// any case.
        /// </summary>
        public static bool Allowed(string name) { return !string.IsNullOrEmpty(name) && (name.IndexOf("Dave", StringComparison.OrdinalIgnoreCase)>=0 || name.IndexOf("Goblin", StringComparison.OrdinalIgnoreCase)>=0 || string.Equals(name,"Wolf",StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Uses a fixed window of up to 12 units horizontally and ±4 units vertically.
        /// </summary>
        public bool TryTrigger(int group,bool host,bool living,float horizontal,float vertical)
        {
            if(group<0||group>=6||triggered[group]||!host||!living||!OtherMuckTowerRoomPolicy.Finite(horizontal)||!OtherMuckTowerRoomPolicy.Finite(vertical)||horizontal<0f||horizontal>12f||Math.Abs(vertical)>4f)return false;triggered[group]=true;return true;
        }
        /// <summary>
        /// Same checks as TryTriggerReachedSection, but with a symmetric ±12 vertical window.
        /// </summary>
        public bool TryTriggerSection(int group,bool host,bool living,float horizontal,float vertical,float width)
        {
            if(group<0||group>=6||triggered[group]||!host||!living||!OtherMuckTowerRoomPolicy.Finite(horizontal)||!OtherMuckTowerRoomPolicy.Finite(vertical)||!OtherMuckTowerRoomPolicy.Finite(width)||width<=0f||horizontal<0f||horizontal>width||Math.Abs(vertical)>12f)return false;triggered[group]=true;return true;
        }
    }

    internal sealed class OtherMuckTowerAmbushRuntime : MonoBehaviour
    {
        /// <summary>
        /// Set by Initialize and cleared in OnDestroy only by the same instance; the static
        /// BindSpawned relies on it.
        /// </summary>
        public static OtherMuckTowerAmbushRuntime Instance { get; private set; }
        private readonly OtherMuckTowerAmbushPolicy latch = new OtherMuckTowerAmbushPolicy();
        private MeshFilter ramp; private Collider rampCollider; private Vector3[] anchors; private Vector3 center; private float nextCheck;
        private float nextPresentationCheck;
        /// <summary>
        /// ownedMobs are destroyed in OnDestroy. surfaces is keyed by agent type ID, and data keeps
        /// each built NavMeshData so it can be destroyed later.
        /// </summary>
        private readonly List<Mob> ownedMobs=new List<Mob>(); private readonly Dictionary<int,NavMeshDataInstance> surfaces=new Dictionary<int,NavMeshDataInstance>(); private readonly List<NavMeshData> data=new List<NavMeshData>(); private OtherMuckSummonTowerInstance tower; private float nextInitialize;
        private float sectionWidth;
        private float nextRosterWarning;
        private MobType[] choices;
        private MobSpawner rosterOwner;
        /// <summary>
        /// A value of -1 means no group is being spawned. pendingMember counts confirmed members,
        /// so SpawnPending can resume after an early return.
        /// </summary>
        private int pendingGroup=-1;
        private int pendingMember;
        private MobType pendingType;
        private Vector3 pendingCenter;
        /// <summary>
        /// Every failure returns with anchors still null, so Update calls this again once
        /// nextInitialize has passed.
        /// </summary>
        public void Initialize(OtherMuckSummonTowerInstance tower)
        {
            Instance=this;
            this.tower=tower;
            center = tower.Root.position;
            nextInitialize=Time.unscaledTime+2f;
            // Finds the ramp by the exact name of its MeshFilter object.
            ramp = System.Linq.Enumerable.FirstOrDefault(tower.Root.GetComponentsInChildren<MeshFilter>(), m => m.name == "Continuous spiral ramp - three turns");
            if (ramp == null || ramp.sharedMesh == null) { Debug.LogWarning("[TheOtherMuck] Tower ambush ramp mesh unavailable; retrying."); return; }
            rampCollider = ramp.GetComponent<Collider>();
            if (rampCollider == null) { Debug.LogWarning("[TheOtherMuck] Tower ambush ramp collider unavailable; retrying."); return; }
            anchors = new Vector3[6];
            Bounds b = OtherMuckTowerGeometry.WorldBounds(ramp.transform);
            // The ramp footprint's larger diameter plus 4; extents of x=10 and z=8 give 24. This
            // serves both as the trigger radius and as the scan limit in CenterFloor.
            sectionWidth = 2f * Mathf.Max(b.extents.x, b.extents.z) + 4f;
            Vector3[] points=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(ramp.sharedMesh.vertices,v=>ramp.transform.TransformPoint(v)));
            // Pushes pending transform changes to physics, so the collider raycasts below see
            // current positions.
            Physics.SyncTransforms();
            // Evaluate the actual ramp floor instead of hard-coding an ideal endpoint.
            for(int i=0;i<anchors.Length;i++)
            {
                float y=Mathf.Lerp(b.min.y,b.max.y,OtherMuckTowerAmbushPolicy.AnchorFraction(i));
                // Among the vertices within 0.05 of the closest height match, the one farthest
                // from the tower center is taken as the ramp's outer edge.
                float nearest=points.Min(v=>Mathf.Abs(v.y-y));
                Vector3 candidate = points.Where(v=>Mathf.Abs(v.y-y)<=nearest+.05f).OrderByDescending(v=>new Vector2(v.x-center.x,v.z-center.z).sqrMagnitude).First();
                Vector3 toward=new Vector3(center.x-candidate.x,0f,center.z-candidate.z).normalized;
                // Steps 3.2 units inward, then centres across the ramp. If any one anchor fails,
                // all anchors are discarded.
                if(!CenterFloor(candidate+toward*3.2f,out anchors[i])){anchors=null;Debug.LogWarning("[TheOtherMuck] Tower ambush ramp floor missing at group "+(i+1)+"; retrying.");return;}
            }
            Debug.Log("[TheOtherMuck] Tower ambush ready: 6 floor sections; width="+sectionWidth+", anchors="+string.Join("; ",anchors.Select(p=>p.ToString()).ToArray()));
        }
        /// <summary>
        /// Casts down from 20 units above the position for 48 units against the ramp collider
        /// alone, so it finds floor from 20 above to 28 below. It rejects slopes steeper than about
        /// 60° (normal.y &lt; 0.5) and lifts the hit point by 0.1.
        /// </summary>
        private bool Floor(Vector3 position,out Vector3 point)
        {
            point=position;
            if(rampCollider==null||!rampCollider.Raycast(new Ray(position+Vector3.up*20f,Vector3.down),out RaycastHit hit,48f)||hit.normal.y<.5f)return false;
            point=hit.point+Vector3.up*.1f;return true;
        }
        /// <summary>
        /// Walks radially in 1-unit steps both ways until the floor is missing or its height jumps
        /// by more than 4. It then re-floors the midpoint of the two extremes; edges found at -2
        /// and +3 give a centre at +0.5.
        /// </summary>
        private bool CenterFloor(Vector3 position,out Vector3 point)
        {
            if(!Floor(position,out point))return false;
            Vector3 origin=point;
            Vector3 left=point;
            Vector3 right=point;
            Vector3 outward=new Vector3(point.x-center.x,0f,point.z-center.z).normalized;
            // The outward direction is zero when the point lies directly over the tower center.
            if(outward.sqrMagnitude<.5f)return false;
            foreach(int side in new[]{-1,1})
            {
                for(float d=1f;d<sectionWidth;d++)
                {
                    if(!Floor(origin+outward*(side*d),out Vector3 edge)||Mathf.Abs(edge.y-origin.y)>4f)break;
                    if(side<0)left=edge;else right=edge;
                }
            }
            return Floor((left+right)*.5f,out point);
        }
        private void Update()
        {
            if(anchors==null&&tower!=null&&tower.Root!=null&&Time.unscaledTime>=nextInitialize)Initialize(tower);
            // A suspended mob can spawn before host Initialize finishes. Bind such
            // prefab-legal mobs as soon as the anchors exist; prefab identity still
            // guards every presentation action.
            if(anchors!=null&&MobManager.Instance!=null&&Time.time>=nextPresentationCheck&&TheOtherMuckRuntime.IsGameplayActive)
            {
                nextPresentationCheck=Time.time+.5f;
                // Iterates a snapshot of the mobs dictionary, binding eligible mobs from any
                // source twice a second.
                foreach(Mob mob in MobManager.Instance.mobs.Values.ToArray()) if(mob!=null&&mob.GetComponent<OtherMuckTowerAmbushMob>()==null)BindSpawned(mob.id,mob.transform.position);
            }
            // Only the server owner starts ambushes, polling every 0.2 s while the gate state is
            // Open.
            if(!LocalClient.serverOwner||anchors==null||!TheOtherMuckRuntime.IsGameplayActive||Time.timeScale<=0f||Time.time<nextCheck||!OtherMuckTowerAmbushPolicy.CanStartAmbushes(OtherMuckTowerGateRuntime.Owner.State)||MobSpawner.Instance==null||MobManager.Instance==null||GameManager.players==null)return;nextCheck=Time.time+.2f;
            // Rebuilds the eligible types when the spawner instance changes or the list is
            // missing. An empty result is rebuilt and warned about again at most every 5 seconds.
            if(rosterOwner!=MobSpawner.Instance||choices==null||choices.Length==0&&Time.time>=nextRosterWarning){rosterOwner=MobSpawner.Instance;choices=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(rosterOwner.allMobs,t=>t!=null&&t.mobPrefab!=null&&(t.behaviour==MobType.MobBehaviour.Enemy||t.behaviour==MobType.MobBehaviour.Flying)&&OtherMuckTowerAmbushPolicy.Allowed(t.name)));if(choices.Length==0){Debug.LogWarning("[TheOtherMuck] Tower ambush has no eligible Dave/Goblin/Wolf templates; retrying.");nextRosterWarning=Time.time+5f;}}
            if(choices.Length==0)return;
            // An interrupted group is finished before any new trigger is considered.
            if(pendingGroup>=0){SpawnPending();return;}
            // Tests each untriggered group against every living, connected player; the first match
            // triggers.
            for(int i=0;i<anchors.Length;i++)foreach(PlayerManager player in GameManager.players.Values)if(player!=null&&!player.dead&&!player.disconnected&&!latch.IsTriggered(i)){
                // The client movement simulation uses PlayerMovement.transform.
                // PlayerManager transform can remain stale and cause zero travel.
                Vector3 playerPosition=PlayerPosition(player);
                // The player must be within 5 units vertically of the ramp floor below them.
                if(Floor(playerPosition,out Vector3 point)&&Mathf.Abs(playerPosition.y-point.y)<=5f)
                {
                    Vector3 relative=point-anchors[i];
                    // The section centre is taken from the player's spot, not from the anchor.
                    if(relative.y<-12f||!CenterFloor(point,out Vector3 section))continue;
                    // On success, picks a random eligible type and spawns immediately, returning
                    // so at most one group starts per poll.
                    if(latch.TryTriggerReachedSection(i,true,true,new Vector2(relative.x,relative.z).magnitude,relative.y,sectionWidth))
                    {pendingGroup=i;pendingMember=0;pendingCenter=section;pendingType=choices[UnityEngine.Random.Range(0,choices.Length)];SpawnPending();return;}
                }
            }
        }
        internal static Vector3 PlayerPosition(PlayerManager p){return LocalClient.instance!=null&&p.id==LocalClient.instance.myId&&PlayerMovement.Instance!=null?PlayerMovement.Instance.transform.position:p.transform.position;}
        /// <summary>
        /// Spawns the remaining members of the pending group. If a member fails to register, it
        /// returns with the pending state kept, and Update retries at the next poll.
        /// </summary>
        private void SpawnPending()
        {
            int target=OtherMuckTowerAmbushPolicy.GroupSize(pendingGroup);
            // Also delays the next trigger scan or retry by 2 seconds.
            nextCheck=Time.time+2f;
            while(pendingMember<target)
            {
                // Spreads members tangentially 2.5 units apart, centred on the section. Three
                // members get offsets -2.5, 0 and 2.5; two members get -1.25 and 1.25.
                Vector3 side=Vector3.Cross(Vector3.up,new Vector3(pendingCenter.x-center.x,0f,pendingCenter.z-center.z)).normalized,member=pendingCenter+side*((pendingMember-(target-1)*.5f)*2.5f),land;
                // Falls back to the section centre when no floor is found or its height differs by
                // more than 4.
                if(!Floor(member,out land)||Mathf.Abs(land.y-pendingCenter.y)>4f)land=pendingCenter;
                int id=MobManager.Instance.GetNextId();
                // Spawns DropHeight above the landing with a multiplier of at least 1. Thrown
                // errors are only logged; success is judged by the dictionary check below.
                try{MobSpawner.Instance.ServerSpawnNewMob(id,pendingType.id,OtherMuckTowerAmbushPolicy.SkySpawn(land),Mathf.Max(1f,TheOtherMuck.TheOtherMuckRuntime.GetOtherMuckSpawnMultiplier(pendingType)),1f,Mob.BossType.None,-1);}
                catch(Exception throwInMiddle){Debug.LogWarning("[TheOtherMuck] Tower ambush spawn interrupted: group="+(pendingGroup+1)+", member="+(pendingMember+1)+", mob="+id+", "+throwInMiddle.Message);}
                // Returns without advancing pendingMember, so this member is retried later under a
                // new id.
                if(!MobManager.Instance.mobs.TryGetValue(id,out Mob spawned)||spawned==null)return;
                try { BindSpawned(id, spawned.transform.position); }
                catch (Exception presentation) { Debug.LogWarning("[TheOtherMuck] Tower ambush presentation will retry for mob=" + id + ": " + presentation.Message); }
                // Plays the cue once per group, on its first confirmed member.
                if(pendingMember==0)OtherMuckAmbientAudioController.PlayTowerAmbush(pendingGroup);
                Debug.Log("[TheOtherMuck] Tower ambush member confirmed: group="+(pendingGroup+1)+", member="+(pendingMember+1)+", mob="+id+", landing="+land);
                pendingMember++;
            }
            Debug.Log("[TheOtherMuck] Tower ramp ambush "+(pendingGroup+1)+"/6: "+target+" "+pendingType.name+" at "+pendingCenter+"; drop="+OtherMuckTowerAmbushPolicy.DropHeight);
            pendingGroup=-1;pendingType=null;
        }
        /// <summary>
        /// Binds only allowed-named mobs not already bound, with an agent, lying within 26 units
        /// above or below ramp floor and at least 8 units above the ramp's base. The 26 covers the
        /// 24-unit drop.
        /// </summary>
        public static void BindSpawned(int id, Vector3 position)
        {
            var run = Instance;
            if (run == null || run.anchors == null || MobManager.Instance == null || !MobManager.Instance.mobs.TryGetValue(id, out Mob mob) || mob == null || mob.mobType == null || !OtherMuckTowerAmbushPolicy.Allowed(mob.mobType.name) || mob.GetComponent<OtherMuckTowerAmbushMob>() != null) return;
            if(!run.Floor(position,out Vector3 land)||mob.agent==null)return;
            if(Mathf.Abs(position.y-land.y)>26f||land.y<OtherMuckTowerGeometry.WorldBounds(run.ramp.transform).min.y+8f)return;
            int typeId = mob.agent.agentTypeID;
            // The ramp NavMesh is built once per agent type from the ramp mesh alone, within the
            // ramp's world bounds.
            if (!run.surfaces.ContainsKey(typeId))
            {
                // Reuse the existing type, but this separated visual mesh needs its
                // own persistent NavMesh.
                NavMeshBuildSettings settings = NavMesh.GetSettingsByID(typeId);
                settings.agentSlope = 60f;
                // Slope is raised to 60°, and radius and height are at least 1.4 times the mob
                // agent's own values.
                settings.agentRadius = Mathf.Max(settings.agentRadius, mob.agent.radius * 1.4f);
                settings.agentHeight = Mathf.Max(settings.agentHeight, mob.agent.height * 1.4f);
                var source = new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Mesh, sourceObject = run.ramp.sharedMesh, transform = run.ramp.transform.localToWorldMatrix, area = 0 };
                var built = NavMeshBuilder.BuildNavMeshData(settings, new List<NavMeshBuildSource> { source }, OtherMuckTowerGeometry.WorldBounds(run.ramp.transform), Vector3.zero, Quaternion.identity);
                if (built == null) { Debug.LogError("[TheOtherMuck] Tower ramp navigation failed."); return; }
                // Both the data and the added instance are kept so OnDestroy can remove them.
                run.data.Add(built); run.surfaces[typeId] = NavMesh.AddNavMeshData(built);
            }
            mob.gameObject.AddComponent<OtherMuckTowerAmbushMob>().Bind(mob, land);
            run.ownedMobs.Add(mob);
        }
        private void OnDestroy()
        {
            // Removes a mob from the manager only if the entry still refers to that mob, then
            // deactivates and destroys it.
            foreach(Mob mob in ownedMobs)if(mob!=null){if(MobManager.Instance!=null&&MobManager.Instance.mobs.TryGetValue(mob.id,out Mob current)&&ReferenceEquals(current,mob))MobManager.Instance.mobs.Remove(mob.id);mob.gameObject.SetActive(false);UnityEngine.Object.Destroy(mob.gameObject);}
            foreach(var surface in surfaces.Values)if(surface.valid)surface.Remove();
            foreach(NavMeshData surface in data)if(surface!=null)UnityEngine.Object.Destroy(surface);
            if(ReferenceEquals(Instance,this))Instance=null;
        }
    }

    /// <summary>
    /// Replaces a bound mob's normal movement with a scripted fall onto the ramp, then steers it on
    /// the server toward nearby players.
    /// </summary>
    internal sealed class OtherMuckTowerAmbushMob : MonoBehaviour
    {
        private Mob mob; private Vector3 landing; private Vector3 start; private float elapsed; private float nextMovement; private bool priorEnabled;
        public bool Falling { get; private set; }
        public void Bind(Mob target, Vector3 floor)
        {
            // The mob counts as falling when it starts more than 0.3 above the floor. The agent is
            // turned off so the transform can be moved directly, and the mob's enabled state is
            // saved for Land.
            mob=target;landing=floor;start=target.transform.position;Falling=start.y-floor.y>.3f;priorEnabled=mob.enabled;mob.agent.enabled=false;
            if(Falling){mob.enabled=false;mob.ready=false;}else Land();
        }
        private void Land()
        {
            Falling=false;
            mob.transform.position=landing;
            mob.enabled=priorEnabled;mob.ready=true;mob.agent.enabled=true;
            // Warp puts the re-enabled agent onto the ramp NavMesh at the landing point.
            if(!mob.agent.Warp(landing))Debug.LogWarning("[TheOtherMuck] Tower ambush could not land on ramp navigation: "+mob.id);
            // The server broadcasts the landing position.
            if(LocalClient.serverOwner)ServerSend.MobMove(mob.id,landing);
        }
        private void Update()
        {
            if(mob==null||!TheOtherMuckRuntime.IsGameplayActive||Time.timeScale<=0f)return;
            MobServer server=mob.GetComponent<MobServer>();
            // Cancels MobServer's scheduled SyncFindNextPosition each frame, leaving movement to
            // this component.
            if(server!=null)server.CancelInvoke("SyncFindNextPosition");
            if(Falling)
            {
                elapsed+=Time.deltaTime;
                // The mob falls straight down from its start XZ, and lands when the curve reaches
                // the floor.
                float height=OtherMuckTowerAmbushPolicy.FallHeight(start.y,landing.y,elapsed);
                mob.transform.position=new Vector3(start.x,height,start.z);
                if(height<=landing.y)Land();
                return;
            }
            // Steering runs only on the server, every 0.25 s, and only while the agent is on a
            // NavMesh.
            if(!LocalClient.serverOwner||Time.time<nextMovement||mob.agent==null||!mob.agent.enabled||!mob.agent.isOnNavMesh)return;
            nextMovement=Time.time+.25f;
            PlayerManager target=null;float best=36f*36f;
            // Picks the nearest living player within 36 units and within 10 units of the mob's
            // height.
            if(GameManager.players!=null)foreach(PlayerManager p in GameManager.players.Values)if(p!=null&&!p.dead&&!p.disconnected){Vector3 at=OtherMuckTowerAmbushRuntime.PlayerPosition(p);if(Mathf.Abs(at.y-mob.transform.position.y)<=10f){float d=(at-mob.transform.position).sqrMagnitude;if(d<best){best=d;target=p;}}}
            // Sends the target on every step, including when there is none, in which case the path
            // is cleared.
            mob.target=target!=null?target.transform:null;mob.targetPlayerId=target!=null?target.id:-1;ServerSend.SendMobTarget(mob.id,mob.targetPlayerId);
            if(target==null){mob.agent.ResetPath();return;}
            if((mob.IsAttacking()&&mob.stopOnAttack)||mob.knocked||!mob.ready)return;
            var query=new NavMeshQueryFilter{agentTypeID=mob.agent.agentTypeID,areaMask=-1};
            Vector3 targetPosition=OtherMuckTowerAmbushRuntime.PlayerPosition(target);
            // Snaps the player to the NavMesh within 6 units, and skips the move if the snapped
            // point is 6 or more units off vertically.
            if(NavMesh.SamplePosition(targetPosition,out NavMeshHit hit,6f,query)&&Mathf.Abs(hit.position.y-targetPosition.y)<6f){mob.SetDestination(hit.position);ServerSend.MobSetDestination(mob.id,hit.position);}
        }
    }
}
