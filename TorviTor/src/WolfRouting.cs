/*
 * Plans walking routes for one wolf character on top of the game's native pathfinder, keeping them
 * clear of liquid and hazards. Find first asks the pathfinder for a direct route. If that route is
 * safe it is used, or swapped for a ground-traced straight shortcut when it is much longer than
 * the straight line. Otherwise a small graph of detour nodes is built around the hazards, and
 * RouteSearch chains safe native legs between them. Detour graphs are cached, and the field
 * current ties SafeLegCost to the graph Find is working on. Native queries are capped per instance
 * and per frame, and also drawn from a static budget shared by all instances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TorviTor.Core;
namespace TorviTor{internal sealed class WolfRouting{private static readonly int GroundMask=LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain");private static readonly Func<Vector3,float> LiquidSurface=point=>Floating.GetLiquidLevel(point,1f,LiquidType.All);internal static readonly PathQueryBudget SharedBudget=new PathQueryBudget();private sealed class Detour{internal Vector3 Start,Goal;internal float Expires,Used;internal readonly List<WorldPoint> Nodes=new List<WorldPoint>();internal readonly Dictionary<int,List<Vector3>> Legs=new Dictionary<int,List<Vector3>>();}
/// <summary>
/// queries counts native queries made during frame queryFrame. NativeLeg resets it only when the
/// frame changes.
/// </summary>
private readonly WolfState state;private readonly BaseAI ai;private int queries;
/// <summary>
/// Only checks, never takes: true if this instance is under 8 queries this frame (or a new frame
/// began) and the shared budget still has room.
/// </summary>
internal bool QueryAvailable=>(queryFrame!=Time.frameCount||queries<8)&&SharedBudget.Available(Time.frameCount,false);
/// <summary>
/// direct holds the latest native route from Find, and BuildDetour reads it, so Find must fill it
/// first. When all 24 slots of hits fill up, TryGround treats that as failure.
/// </summary>
private readonly List<Vector3> scratch=new List<Vector3>(),direct=new List<Vector3>(),candidates=new List<Vector3>();private readonly List<int> selected=new List<int>();private readonly List<Detour> detours=new List<Detour>(3);private readonly RaycastHit[] hits=new RaycastHit[24];private int queryFrame=-1;internal WolfRouting(WolfState state,BaseAI ai){this.state=state;this.ai=ai;}
/// <summary>
/// Find resets both flags. RejectedDanger means a native route existed but failed the hazard check.
/// TryWalkFootstep resets only BudgetExhausted.
/// </summary>
internal bool RejectedDanger{get;private set;}internal bool BudgetExhausted{get;private set;}
private float Radius=>Mathf.Max(.3f,state.Character.GetRadius());private float Clearance=>WolfHazards.NavigationClearance(state.Character);
internal bool PathIsDry(Vector3 from,IList<Vector3> path,out string reason)=>WolfDryRoute.PathIsDry(from,path,GroundMask,LiquidSurface,out reason);
internal bool StepIsDry(Vector3 from,Vector3 to,out string reason)=>WolfDryRoute.SegmentIsDry(from,to,GroundMask,LiquidSurface,out reason);
/// <summary>
/// Shortcut test example: straight 10 m, native 18 m, and 18 &gt; 10*1.4+3 = 17, so a shortcut is
/// tried. Node 0 is from and node 1 is goal, so fewer than 3 nodes means no usable candidates. Legs
/// are keyed from*32+to, so nodes 2→5 give 69. Points within 0.1 m of the previous one are dropped
/// to merge leg joints. If the stitched route still fails the safety check, Expires=-1 forces the
/// next call to rebuild the graph.
/// </summary>
internal bool Find(Vector3 from,Vector3 goal,List<Vector3> result,bool allowPhysicalShortcut=true){using(WolfPerf.Measure()){result.Clear();RejectedDanger=false;BudgetExhausted=false;if(!Pathfinding.instance||!WolfState.IsFinite(from)||!WolfState.IsFinite(goal))return false;direct.Clear();bool nativeReady=NativeLeg(from,goal,direct);if(nativeReady&&WolfHazards.PathIsSafe(from,direct,Clearance,false)){if(allowPhysicalShortcut&&Length(from,direct)>Vector3.Distance(from,goal)*1.4f+3f&&TryPhysicalShortcut(from,goal,result))return true;result.AddRange(direct);return true;}if(!nativeReady)return false;RejectedDanger=true;Detour detour=GetDetour(from,goal,out bool existing);current=detour;if(!existing)BuildDetour(from,goal);if(detour.Nodes.Count<=2||!RouteSearch.Find(detour.Nodes,SafeLegCost,60,selected)||BudgetExhausted)return false;for(int i=1;i<selected.Count;i++){List<Vector3> leg=detour.Legs[selected[i-1]*32+selected[i]];for(int j=0;j<leg.Count;j++)if(result.Count==0||Vector3.Distance(result[result.Count-1],leg[j])>.1f)result.Add(leg[j]);}if(result.Count!=0&&WolfHazards.PathIsSafe(from,result,Clearance,false))return true;detour.Expires=-1f;result.Clear();return false;}}private Detour current;
/// <summary>
/// Reuses a detour only if it has not expired and both endpoints are within 0.2 m (squared 0.04).
/// Otherwise it adds a slot while fewer than three exist, else recycles the least recently used
/// one, clearing it and giving it 4 s.
/// </summary>
private Detour GetDetour(Vector3 from,Vector3 goal,out bool existing){float now=Time.time;Detour oldest=null;foreach(Detour detour in detours){if(now<=detour.Expires&&(detour.Start-from).sqrMagnitude<.04f&&(detour.Goal-goal).sqrMagnitude<.04f){existing=true;detour.Used=now;return detour;}if(oldest==null||detour.Used<oldest.Used)oldest=detour;}if(detours.Count<3){oldest=new Detour();detours.Add(oldest);}existing=false;oldest.Start=from;oldest.Goal=goal;oldest.Used=now;oldest.Expires=now+4f;oldest.Nodes.Clear();oldest.Legs.Clear();return oldest;}
/// <summary>
/// A candidate becomes a node only if it is grounded within 1.5 m of its own height, not dangerous,
/// snapped by FindValidPoint with under 0.5 m vertical shift, and at least 0.3 m from every
/// existing node, start and goal included.
/// </summary>
private void BuildDetour(Vector3 from,Vector3 goal){candidates.Clear();Vector3 previous=from;for(int i=0;i<direct.Count;i++){WolfHazards.AppendDetourCandidates(previous,direct[i],Clearance,candidates);previous=direct[i];}if(candidates.Count==0)return;List<WorldPoint> nodes=current.Nodes;nodes.Add(Point(from));nodes.Add(Point(goal));for(int i=0;i<candidates.Count;i++)if(TryGround(candidates[i],candidates[i].y,1.5f,out Vector3 floor)&&!WolfHazards.IsDangerous(floor,Clearance)){Vector3 valid=floor;if(!Pathfinding.instance.FindValidPoint(out valid,floor,.6f,ai.m_pathAgentType)||Mathf.Abs(valid.y-floor.y)>.5f||WolfHazards.IsDangerous(valid,Clearance))continue;floor=valid;bool duplicate=false;for(int j=0;j<nodes.Count;j++)if(Vector3.Distance(Vector(nodes[j]),floor)<.3f){duplicate=true;break;}if(!duplicate)nodes.Add(Point(floor));}}
/// <summary>
/// Edge 0→1 is infinite because the direct route was already rejected. Unsafe legs are cached as
/// null, so they are queried once. NaN is returned when the budget runs out, and Find sees that
/// through BudgetExhausted. Cost is never below the straight-line distance.
/// </summary>
private float SafeLegCost(int from,int to){if(from==0&&to==1)return float.PositiveInfinity;Vector3 a=Vector(current.Nodes[from]),b=Vector(current.Nodes[to]);int key=from*32+to;if(!current.Legs.TryGetValue(key,out List<Vector3> path)){bool native=NativeLeg(a,b,scratch);if(BudgetExhausted)return float.NaN;path=native&&WolfHazards.PathIsSafe(a,scratch,Clearance,false)?new List<Vector3>(scratch):null;current.Legs[key]=path;}return path==null?float.PositiveInfinity:Mathf.Max(Length(a,path),Vector3.Distance(a,b));}
/// <summary>
/// The query is counted even when it fails. A route whose start misses from by more than 1.25 m
/// horizontally or 1 m vertically, or whose end misses goal by more than 0.85 m or 0.8 m, counts as
/// not reaching.
/// </summary>
private bool NativeLeg(Vector3 from,Vector3 goal,List<Vector3> path){if(queryFrame!=Time.frameCount){queryFrame=Time.frameCount;queries=0;}if(queries>=8||!SharedBudget.TryTake(Time.frameCount,false)){BudgetExhausted=true;path.Clear();return false;}queries++;WolfPerf.CountPath();if(!Pathfinding.instance.GetPath(from,goal,path,ai.m_pathAgentType,true,false,false)||path.Count==0)return false;Vector3 first=path[0],last=path[path.Count-1];return DistanceXZ(first,from)<=1.25f&&Mathf.Abs(first.y-from.y)<=1f&&DistanceXZ(last,goal)<=.85f&&Mathf.Abs(last.y-goal.y)<=.8f;}
/// <summary>
/// The ray spans band+0.5 above and below the expected height: expected 10 with band 1.5 casts from
/// 12 down to 8. It skips hits on rigidbodies, slopes with normal.y&lt;0.5, hits outside the band,
/// or hits with liquid above surface-0.1, and keeps the hit nearest the expected height.
/// </summary>
internal bool TryGround(Vector3 candidate,float expectedHeight,float heightBand,out Vector3 point){point=candidate;if(!ZNetScene.instance||!ZoneSystem.instance||!ZNetScene.instance.IsAreaReady(candidate)||!ZoneSystem.instance.IsZoneLoaded(candidate))return false;int count=Physics.RaycastNonAlloc(new Vector3(candidate.x,expectedHeight+heightBand+.5f,candidate.z),Vector3.down,hits,heightBand*2f+1f,GroundMask,QueryTriggerInteraction.Ignore);if(count==0||count>=hits.Length)return false;float best=float.MaxValue;bool found=false;for(int i=0;i<count;i++){RaycastHit hit=hits[i];float difference=Mathf.Abs(hit.point.y-expectedHeight);if(!hit.collider||hit.rigidbody||hit.normal.y<.5f||difference>heightBand||difference>=best||Floating.GetLiquidLevel(hit.point,1f,LiquidType.All)>hit.point.y-.1f)continue;point=hit.point;best=difference;found=true;}return found;}
/// <summary>
/// reason becomes "area-unavailable", then StairGeometry's own reason, then "liquid" or "hazard".
/// </summary>
internal bool TryWalkFootstep(Vector3 from,Vector3 to,List<Vector3> result,out string reason){using(WolfPerf.Measure()){BudgetExhausted=false;result.Clear();reason="area-unavailable";if(!ZNetScene.instance||!ZoneSystem.instance||!ZNetScene.instance.IsAreaReady(to)||!ZoneSystem.instance.IsZoneLoaded(to)||!ZNetScene.instance.IsAreaReady(from))return false;WolfPerf.CountFootstepTrace();if(!StairGeometry.TryTrace(from,to,Radius,state.Character.GetHeight(),GroundMask,result,hits,out reason))return false;for(int i=0;i<result.Count;i++)if(Floating.GetLiquidLevel(result[i],1f,LiquidType.All)>result[i].y-.1f){reason="liquid";return false;}if(WolfHazards.PathIsSafe(from,result,Clearance,false))return true;reason="hazard";return false;}}
/// <summary>
/// Runs only for 1–16 m of horizontal distance with rise at most 0.75 of it. Samples are spaced
/// about 0.3 m apart (10 m gives 34). Each sample must ground within 0.55 m, step at most 0.31 m,
/// pass the segment safety check, and leave a capsule raised 0.31 m clear where it stands and along
/// its sweep. The final point must lie within 0.45 m of the target height.
/// </summary>
private bool TryPhysicalShortcut(Vector3 from,Vector3 to,List<Vector3> result){result.Clear();float distance=DistanceXZ(from,to);float rise=Mathf.Abs(from.y-to.y);if(distance<1f||distance>16f||rise>distance*.75f)return false;float radius=Radius,height=Mathf.Max(radius*2f+.1f,state.Character.GetHeight());Vector3 previous=from;int steps=Mathf.CeilToInt(distance/.3f);result.Add(from);for(int i=1;i<=steps;i++){Vector3 p=Vector3.Lerp(from,to,i/(float)steps);if(!TryGround(p,p.y,.55f,out p)||Mathf.Abs(p.y-previous.y)>.31f||!WolfHazards.SegmentIsSafe(previous,p,Clearance)){result.Clear();return false;}Vector3 delta=p-previous;Vector3 bottom=previous+Vector3.up*(radius+.31f),top=previous+Vector3.up*(height-radius+.31f);if(Physics.CheckCapsule(bottom,top,radius,GroundMask,QueryTriggerInteraction.Ignore)||Physics.CapsuleCast(bottom,top,radius,delta.normalized,delta.magnitude,GroundMask,QueryTriggerInteraction.Ignore)){result.Clear();return false;}result.Add(p);previous=p;}if(Mathf.Abs(previous.y-to.y)>.45f){result.Clear();return false;}return true;}
/// <summary>
/// Measures from the start through each point in turn; an empty route gives 0.
/// </summary>
internal static float Length(Vector3 from,IList<Vector3> route){float total=0f;for(int i=0;i<route.Count;i++){total+=Vector3.Distance(from,route[i]);from=route[i];}return total;}
/// <summary>
/// DistanceXZ ignores height.
/// </summary>
private static WorldPoint Point(Vector3 p)=>new WorldPoint(p.x,p.y,p.z);private static Vector3 Vector(WorldPoint p)=>new Vector3(p.X,p.Y,p.Z);private static float DistanceXZ(Vector3 a,Vector3 b){a.y=b.y=0f;return Vector3.Distance(a,b);}}}
