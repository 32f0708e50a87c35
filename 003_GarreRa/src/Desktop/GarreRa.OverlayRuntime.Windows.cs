/*
 * Plans and checks a pet's move between two rail modules docked flush against the same screen
 * edge: it walks to the edge, climbs a 96-wide strip along that edge, then steps onto the target
 * module. Resolve asks Candidate for a plan and returns it only if Safe accepts it, and both start
 * with the same endpoint check. Candidate produces timed steps, each tagged as ground, air or
 * screen-edge contact. Safe tests every step's pixels against the screen, content boxes,
 * decorations and modules, and then samples the straight path between consecutive steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace GarreRa.Desktop{
/// <summary>
/// Returns null either when no candidate can be built or when the candidate fails Safe. Candidate
/// gets no support nodes here, so it resolves the support graph itself.
/// </summary>
static class PetScreenEdgeTransfer{internal sealed record Plan(PetPlaneTransfer.Landing From,PetPlaneTransfer.Landing To,bool Left,int Epoch,IReadOnlyList<PetRailTransfer.Step> Steps);internal static Plan? Resolve(PetPlaneTransfer.Landing from,PetPlaneTransfer.Landing to,bool left,int epoch,IReadOnlyList<PetShellGeometry.Module> modules,PetDecorationLayout.Box screen,IReadOnlyList<PetDecorationLayout.Box> content,IReadOnlyList<PetDecorationLayout.Resolved> props){var plan=Candidate(from,to,left,epoch,modules,screen,content,props);return plan!=null&&Safe(plan,modules,screen,content,props)?plan:null;}
/// <summary>
/// Snap rounds to the nearest even value, so 13.2 becomes 14. Both landings must belong to a
/// support node that matches their upper flag, module and floor and lists their X. x is the left
/// edge of the 96-wide climb column. Local records an air step unless a ground landing is passed
/// in.
/// </summary>
internal static Plan? Candidate(PetPlaneTransfer.Landing from,PetPlaneTransfer.Landing to,bool left,int epoch,IReadOnlyList<PetShellGeometry.Module> modules,PetDecorationLayout.Box screen,IReadOnlyList<PetDecorationLayout.Box> content,IReadOnlyList<PetDecorationLayout.Resolved> props,IReadOnlyList<PetSupportGraph.Node>? supportNodes=null){float Snap(float value)=>MathF.Round(value/2)*2;if(!ValidEndpoints(from,to,left,epoch,modules,screen))return null;var nodes=supportNodes??PetSupportGraph.Resolve(epoch,modules,props,screen,content);bool Owns(PetPlaneTransfer.Landing l)=>nodes.Any(n=>n.Upper==l.Upper&&n.Owners.Contains(l.Module)&&n.Space.Floor==l.Floor&&n.Space.Places.Contains(l.X));if(!Owns(from)||!Owns(to))return null;var source=modules.First(m=>m.Key==from.Module);var target=modules.First(m=>m.Key==to.Module);var x=left?screen.X:screen.X+screen.W-96f;bool up=to.Floor>from.Floor;var steps=new List<PetRailTransfer.Step>();void Local(PetPlaneTransferSprites.Pose pose,float at,float floor,int hold,string phase,PetPlaneTransfer.Landing?ground=null){steps.Add(new(new(at,floor,!left,pose,hold,ground?.Module??"",null,phase),ground==null?PetRailTransfer.Contact.Air:PetRailTransfer.Contact.Ground,ground));}
// Climb steps always sit at the column's X. Their rail-climb drawings are mirrored inside the 96
// width (X becomes 96-X-Width), and they carry screen-edge contact with no support module.
void Climb(PetRailClimbSprites.Pose pose,float floor,int hold,string phase,int advanceCells=4)=>steps.Add(new(new(x,floor,!left,PetPlaneTransferSprites.Pose.Stand,hold,"",PetRailClimbSprites.Local(pose,advanceCells).Select(p=>p with{X=96f-p.X-p.Width}).ToArray(),phase),PetRailTransfer.Contact.ScreenEdge,null));
Local(PetPlaneTransferSprites.Pose.Stand,from.X,from.Floor,160,"沿屏边站稳",from);
Local(PetPlaneTransferSprites.Pose.Look,from.X,from.Floor,220,"看看屏幕边缘",from);
Local(PetPlaneTransferSprites.Pose.Coil,from.X,from.Floor,180,"屏边收身",from);
// When starting from an upper landing whose floor equals the source module's top, the approach
// runs 24 units higher.
var jumpFloor=from.Upper&&from.Floor==source.Y?from.Floor-24:from.Floor;
// Two tucked air steps carry the pet halfway to the column and then onto it, each snapped to an
// even X.
foreach(float fraction in new[]{.5f,1}){Local(PetPlaneTransferSprites.Pose.Tuck,Snap(from.X+(x-from.X)*fraction),jumpFloor,100,"移向屏边抓稳");}
// When the target floor is numerically greater (the branch named up), the climb starts 64 past the
// start floor and ends exactly on the target floor. Otherwise it starts on the start floor and
// ends 64 past the target floor.
float climbFloor=from.Floor+(up?64:0);
Climb(PetRailClimbSprites.Pose.Grip,climbFloor,180,"抱住屏边");
float targetFloor=to.Floor+(up?0:64);
// Each pass moves at most 8 toward targetFloor, and rises is half the distance covered. Example
// with from 200 and to 400: the climb runs from 264 to 400, which is 17 moves of 8, each with
// rises 4. A remaining gap of 2 would give one last move with rises 1.
int climbed=0;
while(climbFloor!=targetFloor){float next=climbFloor+Math.Sign(targetFloor-climbFloor)*Math.Min(8,Math.Abs(targetFloor-climbFloor));int rises=(int)Math.Abs(next-climbFloor)/2;if(up){Climb(PetRailClimbSprites.Pose.ForeSearch,climbFloor,100,"寻找下一个抓点");Climb(PetRailClimbSprites.Pose.ForeSet,climbFloor,100,"前爪换抓点");Climb(PetRailClimbSprites.Pose.WeightDown,next,120,"下移重心",rises);Climb(PetRailClimbSprites.Pose.HindSet,next,100,"后爪跟上");Climb(PetRailClimbSprites.Pose.Grip,next,100,"四爪抱稳");}else{Climb(PetRailClimbSprites.Pose.ForeUp,climbFloor,120,"前爪向上抓");Climb(PetRailClimbSprites.Pose.WeightUp,next,120,"后爪推身向上",rises);Climb(PetRailClimbSprites.Pose.Grip,next,140,"收爪抱稳");}climbFloor=next;
// After every sixth move a 240 ms look pause is added, so 17 moves get two pauses.
if(++climbed%6==0){Climb(up?PetRailClimbSprites.Pose.LookDown:PetRailClimbSprites.Pose.Look,climbFloor,240,"抱稳看一眼");}}
// Mirrors the 24-unit lift from the start, but tests the target module's upper standing floor
// against its top.
float targetLanding=to.Upper&&PetShellGeometry.StandingFloor(target,modules,true)==target.Y?to.Floor-24:to.Floor;
// Only the branch without the 64 offset at the end adds a tucked step at the column before leaving
// it.
if(!up)Local(PetPlaneTransferSprites.Pose.Tuck,x,targetLanding,100,"抬身回到木沿");
// Four airborne reach steps cover the distance from the column to to.X in quarters.
foreach(float fraction in new[]{.25f,.5f,.75f,1f})Local(PetPlaneTransferSprites.Pose.Reach,Snap(x+(to.X-x)*fraction),targetLanding,100,"收爪回到模块");
Local(PetPlaneTransferSprites.Pose.ForeContact,to.X,to.Floor,100,"前爪试沿",to);Local(PetPlaneTransferSprites.Pose.FourPaws,to.X,to.Floor,160,"四爪落稳",to);Local(PetPlaneTransferSprites.Pose.Cushion,to.X,to.Floor,140,"缓冲落脚",to);Local(PetPlaneTransferSprites.Pose.Recover,to.X,to.Floor,220,"新木沿站稳",to);
return new(from,to,left,epoch,steps.ToArray());}
/// <summary>
/// A module counts as docked when it supports a rail and its left or right side lies exactly on the
/// matching screen edge.
/// </summary>
static bool Docked(PetShellGeometry.Module module,PetDecorationLayout.Box screen,bool left)=>PetConnectedBeam.SupportsRail(module)&&(left?module.X==screen.X:module.X+module.Width==screen.X+screen.W);
/// <summary>
/// Requires a positive epoch, a finite screen at least 108 wide (the 96 column plus 12), and an
/// even vertical gap between 96 and 640. Each landing's module must be docked and at least 108
/// wide, must stand at the landing floor, and must have the landing X either 6 in from its left
/// side or 102 in from its right side.
/// </summary>
static bool ValidEndpoints(PetPlaneTransfer.Landing from,PetPlaneTransfer.Landing to,bool left,int epoch,IReadOnlyList<PetShellGeometry.Module> modules,PetDecorationLayout.Box screen){if(epoch<=0||!float.IsFinite(screen.X+screen.Y+screen.W+screen.H)||screen.W<96+12||screen.H<=0||!float.IsFinite(from.X+to.X+from.Floor+to.Floor))return false;var vertical=Math.Abs(from.Floor-to.Floor);if(vertical<96||vertical>640||Math.Abs(from.Floor-to.Floor)%2!=0)return false;foreach(var landing in new[]{from,to}){var m=modules.FirstOrDefault(v=>v.Key==landing.Module);if(!Docked(m,screen,left)||m.Width<108||PetShellGeometry.StandingFloor(m,modules,landing.Upper)!=landing.Floor||landing.X!=(left?m.X+6:m.X+m.Width-102))return false;}return true;}
/// <summary>
/// Plans with no steps or more than 2048 steps are rejected.
/// </summary>
internal static bool Safe(Plan plan,IReadOnlyList<PetShellGeometry.Module> modules,PetDecorationLayout.Box screen,IReadOnlyList<PetDecorationLayout.Box> content,IReadOnlyList<PetDecorationLayout.Resolved> props){if(!ValidEndpoints(plan.From,plan.To,plan.Left,plan.Epoch,modules,screen)||plan.Steps.Count>2048||plan.Steps.Count==0)return false;
// Each landing gets a 64-tall room above its floor, spanning the owner's width. Upper landings tag
// the room with the rail module directly below that has the same X and width, and add no room if
// there is none.
var rooms=new List<(string module,PetDecorationLayout.Box box)>();foreach(var l in new[]{plan.From,plan.To}){var owner=modules.First(m=>m.Key==l.Module);if(!l.Upper)rooms.Add((owner.Key,new(owner.X,l.Floor-64,owner.Width,64)));else{var parent=modules.FirstOrDefault(m=>PetConnectedBeam.SupportsRail(m)&&m.X==owner.X&&m.Width==owner.Width&&m.Y+m.Height==owner.Y);if(parent.Key!=null)rooms.Add((parent.Key,new(owner.X,l.Floor-64,owner.Width,64)));}}
// The corridor is the 96-wide column, stretched 64 beyond both floors, so its height is the gap
// plus 128.
var corridor=new PetDecorationLayout.Box(plan.Left?screen.X:screen.X+screen.W-96,Math.Min(plan.From.Floor,plan.To.Floor)-64,96,Math.Abs(plan.To.Floor-plan.From.Floor)+128);
// Decorations without pixels are ignored. Each valid module is kept together with whether it is
// docked on the plan's side.
var obstacles=content.ToArray();var decorations=props.Where(d=>d.Pixels.Count>0).Select(d=>d.Bounds).ToArray();var solids=modules.Where(PetConnectedBeam.Valid).Select(m=>(m.Key,new PetDecorationLayout.Box(m.X,m.Y,m.Width,m.Height),Docked(m,screen,plan.Left))).ToArray();
// A box must lie inside the screen and clear of content and decorations. It may overlap a module
// only if that module is docked and the box lies within the corridor, or if the box lies inside
// one of that module's rooms.
bool VisibleHull(PetDecorationLayout.Box box){if(!screen.Contains(box))return false;foreach(var o in obstacles)if(box.Intersects(o))return false;foreach(var d in decorations)if(box.Intersects(d))return false;foreach(var s in solids){if(!box.Intersects(s.Item2))continue;if(!s.Item3||!corridor.Contains(box)){bool inside=false;foreach(var r in rooms)if(r.module==s.Key&&r.box.Contains(box))inside=true;if(!inside)return false;}}return true;}
// The bounding box is tried first. If it fails, every patch must pass on its own. An empty
// drawing, or any non-finite or non-positive patch, fails.
bool VisiblePixels(IReadOnlyList<PetShellGeometry.Patch> pixels){if(pixels.Count==0)return false;float minX=float.PositiveInfinity,minY=float.PositiveInfinity,maxX=float.NegativeInfinity,maxY=float.NegativeInfinity;foreach(var p in pixels){if(!float.IsFinite(p.X+p.Y+p.Width+p.Height)||p.Width<=0||p.Height<=0)return false;minX=Math.Min(minX,p.X);minY=Math.Min(minY,p.Y);maxX=Math.Max(maxX,p.X+p.Width);maxY=Math.Max(maxY,p.Y+p.Height);}if(VisibleHull(new PetDecorationLayout.Box(minX,minY,maxX-minX,maxY-minY)))return true;foreach(var p in pixels)if(!VisibleHull(new PetDecorationLayout.Box(p.X,p.Y,p.Width,p.Height)))return false;return true;}
// The drawing must have at least four patches touching the chosen screen edge.
bool EdgeGrip(IReadOnlyList<PetShellGeometry.Patch> pixels)=>pixels.Count(p=>plan.Left?p.X==screen.X:p.X+p.Width==screen.X+screen.W)>=4;
// Every step needs a finite position, a duration of 1 to 1000 ms and visible pixels.
foreach(var step in plan.Steps){var pixels=step.Pixels;if(!float.IsFinite(step.Cel.X+step.Cel.Floor)||step.Cel.Duration<=0||step.Cel.Duration>1000||!VisiblePixels(pixels))return false;
if(step.Contact==PetRailTransfer.Contact.ScreenEdge){if(step.Cel.Support.Length!=0||step.Ground!=null||!EdgeGrip(pixels)||step.Cel.X!=(plan.Left?screen.X:screen.X+screen.W-96))return false;continue;}
if(step.Contact==PetRailTransfer.Contact.Ground){var ground=step.Ground;if(ground==null||step.Cel.Support!=ground.Module||step.Cel.Floor!=ground.Floor)return false;
var owner=modules.FirstOrDefault(m=>m.Key==ground.Module);if(!PetConnectedBeam.SupportsRail(owner)||PetShellGeometry.StandingFloor(owner,modules,ground.Upper)!=ground.Floor)return false;
// Feet are the patches whose bottom sits exactly on the floor. They must total at least 8 wide and
// stay 4 inside the owner's sides, and no patch may reach below the floor.
var feet=pixels.Where(p=>p.Y+p.Height==ground.Floor).ToArray();if(feet.Sum(p=>p.Width)<8||feet.Any(p=>p.X<owner.X+4||p.X+p.Width>owner.X+owner.Width-4)||pixels.Any(p=>p.Y+p.Height>ground.Floor))return false;continue;}
if(step.Contact!=PetRailTransfer.Contact.Air||step.Ground!=null||step.Cel.Support.Length!=0)return false;}
// The sample count is the larger of the two movement distances divided by 2, rounded up. A move of
// 30 across and 8 down gives 15 samples. Moves longer than 512 are rejected.
for(int i=1;i<plan.Steps.Count;i++){var a=plan.Steps[i-1];var b=plan.Steps[i];var span=(int)Math.Ceiling(Math.Max(Math.Abs(b.Cel.X-a.Cel.X),Math.Abs(b.Cel.Floor-a.Cel.Floor))/2);if(span>256)return false;
// Both neighbouring cels must be clear at each interior sample. Between two screen-edge steps,
// both must also keep their edge grip there.
for(int j=1;j<span;j++){float f=j/(float)span;float x=a.Cel.X+(b.Cel.X-a.Cel.X)*f;float floor=a.Cel.Floor+(b.Cel.Floor-a.Cel.Floor)*f;if(!PetPlaneTransfer.ClearAt(a.Cel,x,floor,VisibleHull,true)||!PetPlaneTransfer.ClearAt(b.Cel,x,floor,VisibleHull,true)||(a.Contact==PetRailTransfer.Contact.ScreenEdge&&b.Contact==PetRailTransfer.Contact.ScreenEdge&&(!ScreenAt(a.Cel,x,floor)||!ScreenAt(b.Cel,x,floor))))return false;}}
// ScreenAt uses the cel's own drawing or its pose sprite, mirrors it when facing right, and needs
// at least four patches touching the edge.
return true;bool ScreenAt(PetPlaneTransfer.Cel cel,float x,float floor){var pixels=cel.Drawing??PetPlaneTransferSprites.Local(cel.Pose);int seen=0;foreach(var p in pixels){float mirrored=cel.Right?96-p.X-p.Width:p.X;if(plan.Left?x+mirrored==screen.X:x+mirrored+p.Width==screen.X+screen.W)seen++;}return seen>=4;}}
}}
