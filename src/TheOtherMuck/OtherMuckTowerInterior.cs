/*
 * Pure geometry helpers for a tower interior: where torches, stair rails and a chest plinth go,
 * how big a shared platform is, and placement checks for trees, the tower's ground height and its
 * footprint. Nothing is stored; each method derives its result from its arguments alone. Positions
 * are built by offsetting a given centre or interpolating between given points. Invalid input
 * gives an empty array, false or an ArgumentException, depending on the method.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Object=UnityEngine.Object;
namespace TheOtherMuck{
public static class OtherMuckTowerLightingPolicy{
 public const float TorchHeight=6f,TorchIntensity=6.5f,TorchRange=36f,PlinthHeight=.5f;
 /// <summary>
 /// x and z grow by 25% plus 2 units while height is passed through; a union of 4 by 6 gives 7 by
 /// 9.5.
 /// </summary>
 public static Vector3 SharedPlatformSize(Vector3 chestUnion,float height)=>new Vector3(chestUnion.x*1.25f+2f,height,chestUnion.z*1.25f+2f);
 /// <summary>
 /// Four corner points inset to 40% of the size on x and z and lifted half the height, so they sit
 /// on the top face. The order is (-x,-z), (-x,+z), (+x,-z), (+x,+z).
 /// </summary>
 public static Vector3[] PlatformTorchPositions(Vector3 center,Vector3 size){var positions=new Vector3[4];int cursor=0;foreach(int lateral in new[]{-1,1})foreach(int depth in new[]{-1,1})positions[cursor++]=center+new Vector3(lateral*size.x*.4f,size.y*.5f,depth*size.z*.4f);return positions;}
 /// <summary>
 /// Eight points: for each way along forward (-1, +1), each side (-1, +1) and each depth (4, 8
 /// units). Both axes are normalized, so only their directions matter.
 /// </summary>
 public static Vector3[] GateTorchPositions(Vector3 center,Vector3 forward,Vector3 side,float halfWidth){var positions=new Vector3[8];int cursor=0;foreach(int direction in new[]{-1,1})foreach(int lateral in new[]{-1,1})foreach(float depth in new[]{4f,8f})positions[cursor++]=center+forward.normalized*direction*depth+side.normalized*lateral*halfWidth;return positions;}
 /// <summary>
 /// Points at 30%, 50% and 70% of the way up; bottom and top closer than .01 give no rails.
 /// </summary>
 public static Vector3[] StairRailPositions(Vector3 bottom,Vector3 top)=>Vector3.Distance(bottom,top)<.01f?new Vector3[0]:new[]{Vector3.Lerp(bottom,top,.3f),Vector3.Lerp(bottom,top,.5f),Vector3.Lerp(bottom,top,.7f)};
 /// <summary>
 /// Takes the steps at a quarter, half and three quarters of the last index and puts one point on
 /// each side of each. With 9 steps that is indices 2, 4 and 6. RoundToInt rounds halves to even,
 /// so 7 steps give 2, 3 and 4.
 /// </summary>
 public static Vector3[] StairPositions(Vector3[] steps,Vector3 side,float halfWidth){if(steps==null||steps.Length<2||side.sqrMagnitude<.01f||halfWidth<=0||float.IsNaN(halfWidth)||float.IsInfinity(halfWidth))return new Vector3[0];var offset=side.normalized*halfWidth;int near=Mathf.RoundToInt((steps.Length-1)/4f),middle=Mathf.RoundToInt((steps.Length-1)/2f),far=Mathf.RoundToInt((steps.Length-1)*3f/4f);return new[]{steps[near]-offset,steps[near]+offset,steps[middle]-offset,steps[middle]+offset,steps[far]-offset,steps[far]+offset};}
 /// <summary>
 /// 18 fractions from 1/19 to 18/19; both endpoints are left out.
 /// </summary>
 public static float[] RampFractions(){var values=new float[18];for(int step=0;step<values.Length;step++)values[step]=(step+1)/19f;return values;}
 /// <summary>
 /// The centre sits half a plinth height below the chest, so the plinth's top face is level with
 /// the chest point. The footprint is the chest size plus 1.2, but at least 2.8 by 2.3.
 /// </summary>
 public static Vector3 PlinthCenter(Vector3 chest)=>chest-Vector3.up*(PlinthHeight*.5f);public static Vector3 PlinthSize(Vector3 chestSize)=>new Vector3(Mathf.Max(2.8f,chestSize.x+1.2f),PlinthHeight,Mathf.Max(2.3f,chestSize.z+1.2f));
 /// <summary>
 /// Divides each prefab axis by the parent's absolute scale so the chest keeps its prefab size
 /// under a scaled parent. Parent axes smaller than .001 are treated as .001 to avoid dividing by
 /// zero.
 /// </summary>
 public static Vector3 ChestLocalScale(Vector3 prefabScale,Vector3 parentScale)=>new Vector3(prefabScale.x/Mathf.Max(.001f,Mathf.Abs(parentScale.x)),prefabScale.y/Mathf.Max(.001f,Mathf.Abs(parentScale.y)),prefabScale.z/Mathf.Max(.001f,Mathf.Abs(parentScale.z)));
}
public static class OtherMuckTowerPlacementPolicy{
 /// <summary>
 /// True only when every input passes the finite checks, the box is well ordered and the point lies
 /// strictly outside the box grown by the clearance. With x from 0 to 10 and clearance 2, x=12
 /// fails and x=12.1 clears.
 /// </summary>
 public static bool TreeClearsStaircase(float x,float z,float minX,float maxX,float minZ,float maxZ,float clearance)=>OtherMuckTowerRoomPolicy.Finite(x)&&OtherMuckTowerRoomPolicy.Finite(z)&&OtherMuckTowerRoomPolicy.Finite(minX)&&OtherMuckTowerRoomPolicy.Finite(maxX)&&OtherMuckTowerRoomPolicy.Finite(minZ)&&OtherMuckTowerRoomPolicy.Finite(maxZ)&&minX<=maxX&&minZ<=maxZ&&OtherMuckTowerGatePolicy.FiniteNonnegative(clearance)&&(x<minX-clearance||x>maxX+clearance||z<minZ-clearance||z>maxZ+clearance);
 /// <summary>
 /// Each contact gives the root height that would put it exactly on the terrain (terrain minus
 /// local y), and the lowest of these keeps every contact at or below ground. The margin then sinks
 /// the tower further. Heights {10,12} with local y {0,1} give 10 and 11, so margin .5 returns 9.5.
 /// </summary>
 public static float GroundAnchorY(float[] terrainHeights,float[] localContactY,float burialMargin){if(terrainHeights==null||localContactY==null||terrainHeights.Length==0||terrainHeights.Length!=localContactY.Length||!OtherMuckTowerGatePolicy.FiniteNonnegative(burialMargin))throw new ArgumentException("Invalid tower contacts");float required=float.PositiveInfinity;for(int i=0;i<terrainHeights.Length;i++){if(float.IsNaN(terrainHeights[i])||float.IsInfinity(terrainHeights[i])||float.IsNaN(localContactY[i])||float.IsInfinity(localContactY[i]))throw new ArgumentException("Nonfinite tower contact");required=Math.Min(required,terrainHeights[i]-localContactY[i]);}return required-burialMargin;}
 /// <summary>
 /// Compares squared horizontal distance with the squared band in double precision, and a point
 /// exactly on the band counts as outside. Radius 10 plus clearance 2 makes a band of 12, so dx=12,
 /// dz=0 gives 144&gt;=144 and returns true.
 /// </summary>
 public static bool OutsideFootprint(float x,float z,float towerX,float towerZ,float footprintRadius,float pillarClearance){double dx=x-towerX,dz=z-towerZ,band=(double)footprintRadius+pillarClearance;return OtherMuckTowerGatePolicy.FiniteNonnegative(footprintRadius)&&OtherMuckTowerGatePolicy.FiniteNonnegative(pillarClearance)&&!double.IsNaN(dx)&&!double.IsInfinity(dx)&&!double.IsNaN(dz)&&!double.IsInfinity(dz)&&dx*dx+dz*dz>=band*band;}
}
}
