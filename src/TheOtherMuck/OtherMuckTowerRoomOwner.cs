/*
 * Keeps the tower room manifest, which holds per-room chest and boss state and is carried as
 * DataContract JSON. On the host, OtherMuckTowerRoomOwner creates the manifest once, binds spawned
 * chests and mobs to it and records opens, awakenings and defeats, bumping Revision on each
 * change. On clients it only accepts snapshots that are newer and never undo progress. Current and
 * Apply hand out and store deep copies, so outside code never shares the owner's manifest. A
 * helper also bakes a flat navmesh box for a room interior.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using UnityEngine;
using UnityEngine.AI;
using Object=UnityEngine.Object;
namespace TheOtherMuck{
/// <summary>
/// LogicalId equals the chest's index in Chests; ResourceId -1 means no spawned chest is bound yet.
/// Every field is a value type, so MemberwiseClone is a full copy.
/// </summary>
[DataContract]public sealed class OtherMuckTowerChestState{[DataMember(Order=1)]public int LogicalId;[DataMember(Order=2)]public int ResourceId=-1;[DataMember(Order=3)]public int Room;[DataMember(Order=4)]public int Tier;[DataMember(Order=5)]public float X;[DataMember(Order=6)]public float Y;[DataMember(Order=7)]public float Z;[DataMember(Order=8)]public bool Opened;public OtherMuckTowerChestState Copy()=>(OtherMuckTowerChestState)MemberwiseClone();}
[DataContract]public sealed class OtherMuckTowerBossState{[DataMember(Order=1)]public int Room;[DataMember(Order=2)]public int MobId=-1;[DataMember(Order=3)]public bool Spawned;[DataMember(Order=4)]public bool Awakened;[DataMember(Order=5)]public bool Defeated;public OtherMuckTowerBossState Copy()=>(OtherMuckTowerBossState)MemberwiseClone();}
[DataContract]public sealed class OtherMuckTowerRoomManifest{[DataMember(Order=1)]public int Generation;[DataMember(Order=2)]public int Revision;[DataMember(Order=3)]public int ParticipantCount;[DataMember(Order=4)]public OtherMuckTowerChestState[] Chests;[DataMember(Order=5)]public OtherMuckTowerBossState[] Bosses;[DataMember(Order=6)]public int TierCount;
 public string ToJson(){using(var memory=new MemoryStream()){new DataContractJsonSerializer(typeof(OtherMuckTowerRoomManifest)).WriteObject(memory,this);return Encoding.UTF8.GetString(memory.ToArray());}}
 /// <summary>
 /// Input that is empty or over 32768 characters is rejected before parsing. Serialization and
 /// argument exceptions become null, as does any result that fails OtherMuckTowerRoomPolicy.Valid.
 /// </summary>
 public static OtherMuckTowerRoomManifest Read(string json){if(string.IsNullOrEmpty(json)||json.Length>32768)return null;try{using(var memory=new MemoryStream(Encoding.UTF8.GetBytes(json))){var value=(OtherMuckTowerRoomManifest)new DataContractJsonSerializer(typeof(OtherMuckTowerRoomManifest)).ReadObject(memory);return OtherMuckTowerRoomPolicy.Valid(value)?value:null;}}catch(SerializationException){return null;}catch(ArgumentException){return null;}}
 /// <summary>
 /// The copy is deep, so changing a copied chest or boss cannot reach the source.
 /// </summary>
 public OtherMuckTowerRoomManifest Copy(){var result=(OtherMuckTowerRoomManifest)MemberwiseClone();result.Chests=Array.ConvertAll(Chests,c=>c.Copy());result.Bosses=Array.ConvertAll(Bosses,b=>b.Copy());return result;}
}
static class OtherMuckTowerRoomNavigation{
 public static NavMeshData Build(OtherMuckTowerRoomAnchor anchor,int agentType,float radius,float height){
  // Agent radius and height are only raised to the requested values, never lowered.
  var settings=NavMesh.GetSettingsByID(agentType);settings.agentRadius=Mathf.Max(settings.agentRadius,radius);settings.agentHeight=Mathf.Max(settings.agentHeight,height);
  // A one-unit slab whose top face lies at the interior's floor height, covering the interior's x
  // and z.
  var source=new NavMeshBuildSource{shape=NavMeshBuildSourceShape.Box,transform=Matrix4x4.TRS(new Vector3(anchor.Interior.center.x,anchor.Interior.min.y-.5f,anchor.Interior.center.z),Quaternion.identity,Vector3.one),size=new Vector3(anchor.Interior.size.x,1f,anchor.Interior.size.z),area=0};
  // The build bounds extend 2 units past the interior on every side.
  return NavMeshBuilder.BuildNavMeshData(settings,new List<NavMeshBuildSource>{source},new Bounds(anchor.Interior.center,anchor.Interior.size+Vector3.one*4f),Vector3.zero,Quaternion.identity);
 }
}
public sealed class OtherMuckTowerRoomOwner{
 /// <summary>
 /// host decides which side works: creation and transitions run only on the host, Apply only on a
 /// client. Generations below minimumGeneration are refused on both.
 /// </summary>
 readonly bool host;readonly int minimumGeneration;OtherMuckTowerRoomManifest current;
 public OtherMuckTowerRoomOwner(bool authoritative){host=authoritative;minimumGeneration=0;}
 public OtherMuckTowerRoomOwner(bool authoritative,int minimum){host=authoritative;minimumGeneration=minimum;}
 public OtherMuckTowerRoomManifest Current=>current?.Copy();
 public bool CreateOnce(int generation,int participants,int tierCount,Func<int,int> rollTier){
  // Succeeds at most once per owner and only for 1 to 15 participants and 1 to 8 tiers.
  if(!host||current!=null||generation<minimumGeneration||participants<1||participants>15||tierCount<1||tierCount>8||rollTier==null)return false;
  // Each of the two rooms gets participants+1 chests; 3 participants give 8 chests, ids 0 to 3 in
  // room 0 and 4 to 7 in room 1.
  OtherMuckTowerRoomManifest candidate=new OtherMuckTowerRoomManifest{Generation=generation,Revision=1,ParticipantCount=participants,TierCount=tierCount,Chests=new OtherMuckTowerChestState[2*(participants+1)],Bosses=new[]{new OtherMuckTowerBossState{Room=0},new OtherMuckTowerBossState{Room=1}}};
  for(int room=0;room<2;room++)for(int index=0;index<=participants;index++){
   // The first chest of room 1 always gets the top tier. A roll out of range aborts before current
   // is set, so the call can be retried.
   int tier = room==1&&index==0 ? tierCount-1 : rollTier(tierCount);if(tier<0||tier>=tierCount)return false;
   candidate.Chests[room*(participants+1)+index]=new OtherMuckTowerChestState{LogicalId=room*(participants+1)+index,Room=room,Tier=tier};
  }
  current=candidate;
  return true;
 }
 public bool BindChest(int logicalId,int resourceId,float x,float y,float z){
  if(!host||current==null||logicalId<0||logicalId>=current.Chests.Length||resourceId<0||!OtherMuckTowerRoomPolicy.Finite(x)||!OtherMuckTowerRoomPolicy.Finite(y)||!OtherMuckTowerRoomPolicy.Finite(z))return false;
  // A chest binds only once, and a resource id may belong to a single chest.
  var chest=current.Chests[logicalId];if(chest.ResourceId>=0)return false;
  foreach(var existing in current.Chests)if(existing.ResourceId==resourceId)return false;
  chest.ResourceId=resourceId;chest.X=x;chest.Y=y;chest.Z=z;current.Revision++;return true;
 }
 /// <summary>
 /// Each room binds one mob once, and the same mob cannot be the boss of both rooms.
 /// </summary>
 public bool BindBoss(int room,int mobId){if(!host||current==null||room<0||room>1||mobId<0||current.Bosses[room].Spawned)return false;if(current.Bosses[1-room].MobId==mobId)return false;var boss=current.Bosses[room];boss.MobId=mobId;boss.Spawned=true;current.Revision++;return true;}
 public bool TryOpen(int generation,int logicalId,bool eligible,double distance){
  // Opening needs the current generation, eligibility, a finite distance of at most 8 and a chest
  // that is still closed.
  if(!host||current==null||generation!=current.Generation||!eligible||logicalId<0||logicalId>=current.Chests.Length||!OtherMuckTowerGatePolicy.FiniteNonnegative(distance)||distance>8d||current.Chests[logicalId].Opened)return false;
  current.Chests[logicalId].Opened=true;current.Revision++;return true;
 }
 public bool TryAwaken(int generation,int room,bool livingEntry,bool tookDamage){return Awaken(generation,room,livingEntry,tookDamage);}
 /// <summary>
 /// The chest is marked opened before the reward runs.
 /// </summary>
 public bool TryOpenWithReward(int generation,int logicalId,bool eligible,double distance,Func<bool> reward){
  if(reward==null||!TryOpen(generation,logicalId,eligible,distance))return false;
  try{
   // A reward returning false reopens the chest for another try and bumps Revision again, so
   // clients see the reversal.
   if(reward())return true;
   current.Chests[logicalId].Opened=false;current.Revision++;
  }catch(Exception){
   // If the reward throws, the chest stays opened and success is reported.
   return true;
  }
  return false;
 }
 /// <summary>
 /// Waking needs a cause, either a living entry or damage, and a boss that has spawned and is
 /// neither awake nor defeated.
 /// </summary>
 bool Awaken(int generation,int room,bool livingEntry,bool tookDamage){if(!host||current==null||generation!=current.Generation||room<0||room>1||!(livingEntry||tookDamage)||!current.Bosses[room].Spawned||current.Bosses[room].Awakened||current.Bosses[room].Defeated)return false;current.Bosses[room].Awakened=true;current.Revision++;return true;}
 /// <summary>
 /// Defeat needs the bound mob id, but the boss does not have to be awake.
 /// </summary>
 public bool TryMarkDefeated(int generation,int room,int mobId){if(!host||current==null||generation!=current.Generation||room<0||room>1||current.Bosses[room].MobId!=mobId||!current.Bosses[room].Spawned||current.Bosses[room].Defeated)return false;current.Bosses[room].Defeated=true;current.Revision++;return true;}
 public bool Apply(OtherMuckTowerRoomManifest snapshot){
  // Clients take only a later generation, or the same generation with a strictly higher revision.
  if(host||!OtherMuckTowerRoomPolicy.Valid(snapshot)||snapshot.Generation<minimumGeneration||(current!=null&&(snapshot.Generation<current.Generation||(snapshot.Generation==current.Generation&&snapshot.Revision<=current.Revision))))return false;
  if(current!=null&&snapshot.Generation==current.Generation){
   if(snapshot.ParticipantCount!=current.ParticipantCount||snapshot.TierCount!=current.TierCount)return false;
   // Within a generation a chest's binding, tier, room and position are fixed, and an opened chest
   // cannot close again.
   for(int i=0;i<current.Chests.Length;i++){var old=current.Chests[i];var next=snapshot.Chests[i];if(next.LogicalId!=old.LogicalId||next.ResourceId!=old.ResourceId||next.Tier!=old.Tier||next.Room!=old.Room||next.X!=old.X||next.Y!=old.Y||next.Z!=old.Z||(old.Opened&&!next.Opened))return false;}
   // A spawned boss keeps its mob id, and being awake or defeated is never undone.
   for(int room=0;room<2;room++){var old=current.Bosses[room];var next=snapshot.Bosses[room];if((old.Spawned&&(!next.Spawned||next.MobId!=old.MobId))||(old.Awakened&&!next.Awakened)||(old.Defeated&&!next.Defeated))return false;}
  }
  // A copy is stored so the caller's snapshot cannot later change the owner's state.
  current=snapshot.Copy();return true;
 }
}
}
