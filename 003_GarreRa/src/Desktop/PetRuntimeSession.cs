using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreRa.Desktop;
internal sealed class PetRuntimeSession {
    /// <summary>
    /// _highWater is shared by signals and snapshots, so an id consumed through either path is
    /// never observed again. _clock only moves forward. _baseline stays true until the first
    /// snapshot after Start or Suspend.
    /// </summary>
    long _highWater,_clock;bool _baseline = true;
    internal bool Active { get; private set; }
    internal int Epoch { get; private set; }
    internal int Consumed { get; private set; }
    internal int BaselineRows { get; private set; }
    internal PetContinuousLife Life { get; private set; } = new(autonomous:true,419);
    /// <summary>
    /// A repeated Start only advances the clock. A real start replaces Life and bumps Epoch but
    /// keeps _highWater, so ids from earlier epochs stay consumed.
    /// </summary>
    internal void Start(long now) {
        _clock = Math.Max(_clock, now);
        if(Active) return;
        Life = new(autonomous:true,419);
        Active = true;Epoch++;
        _baseline = true;
    }
    /// <summary>
    /// Re-arming the baseline means the next snapshot after suspension is counted rather than
    /// played as new activity.
    /// </summary>
    internal void Suspend(long now) { _clock=Math.Max(_clock,now); Life.SetPaused(true,_clock); Active=false;_baseline=true; }
    internal void ObserveSignal(OverlayAppearanceSignal signal, long now) {
        _clock = Math.Max(_clock, now);
        // Inactive sessions drop signals without advancing the high-water mark, and stale or
        // repeated sequences are ignored.
        if(!Active || signal.Sequence <= _highWater) return;
        _highWater=signal.Sequence;Consumed++;
        Life.Observe(signal.Sequence,signal.OccurredAtMs,_clock);
    }
    internal void ObserveSnapshot(IEnumerable<long> ids,bool eligible,long now,bool baselineOnly=false) {
        _clock=Math.Max(_clock,now);
        // Ids are filtered to positives, deduplicated and sorted so the high-water mark rises in
        // order; with _highWater 3, ids {5,3,3,-1} consume only 5.
        foreach(var id in ids.Where(id=>id>0).Distinct().Order())
            if(id>_highWater) {
                _highWater=id;Consumed++;
                // Snapshot ids still advance the high-water mark when inactive or ineligible; they
                // are just tallied as baseline instead of observed.
                if(_baseline||baselineOnly||!Active||!eligible) BaselineRows++;
                else Life.Observe(id,_clock,_clock);
            }
        // Cleared after any snapshot, even an empty one.
        _baseline=false;
    }
}
internal sealed record PetIdleSpace(string Key,float Floor,IReadOnlyList<float> Places,IReadOnlyList<float> Stops) {
    internal static PetIdleSpace Resolve(string key,IReadOnlyList<PetShellGeometry.Module> modules,IReadOnlyList<PetDecorationLayout.Resolved> props,PetDecorationLayout.Box screen,IReadOnlyList<PetDecorationLayout.Box> content,bool upper=true){
        var sel=modules.FirstOrDefault(m=>m.Key==key);if(!PetConnectedBeam.SupportsRail(sel)) return new(key,0,Array.Empty<float>(),Array.Empty<float>());
        var seam=PetShellGeometry.Seams(modules).FirstOrDefault(s=>upper?s.Lower.Key==key:s.Upper.Key==key);
        // An upper space sharing a seam stands on the seam floor, otherwise on the module top; a
        // lower space uses the standing floor.
        var floorShared=seam.Upper.Key is not null;var floor=upper?(floorShared?seam.Floor:sel.Y):PetShellGeometry.StandingFloor(sel,modules,false);
        if(upper&&!floorShared&&(PetShellGeometry.ResolveJoin(sel,modules)&PetShellGeometry.Join.Top)!=0) return new(key,floor,Array.Empty<float>(),Array.Empty<float>());
        var beam=PetConnectedBeam.Resolve(key,modules,upper);float left=beam.Min(p=>p.X),right=beam.Max(p=>p.X+p.Width);
        // Candidates start on even x at least 6 px inside the beam and screen, e.g. left 13 gives
        // 20; x2 leaves room for a 96 px box.
        float first=MathF.Ceiling(Math.Max(left+6,screen.X)/2)*2,x2=Math.Min(right-6,screen.X+screen.W)-96;
        // The 64 px tall box above the floor must fit vertically on screen.
        if(!float.IsFinite(first)||!float.IsFinite(x2)||!float.IsFinite(floor)||floor-64<screen.Y||floor>screen.Y+screen.H) return new(key,floor,Array.Empty<float>(),Array.Empty<float>());
        var outside=new List<float>();
        for(float x=first,next;x<=x2;x=next) {
            var box=new PetDecorationLayout.Box(x,floor-64,96,64);
            if(screen.Contains(box)&&!content.Any(box.Intersects)&&!props.Any(p=>p.Pixels.Count>0&&box.Intersects(p.Bounds))&&!modules.Any(other=>PetConnectedBeam.Valid(other)&&other.Key!=key&&(!floorShared||!upper||other.Key!=seam.Upper.Key)&&box.Intersects(new(other.X,other.Y,other.Width,other.Height))))
                outside.Add(x);
            // Stops the loop if adding 2 no longer changes a large float.
            next=x+2;if(next<=x) break;
        }
        var stops=new List<float>();
        // Each run of adjacent places contributes its start, middle and end; a 5-place run gives
        // indices 0, 2 and 4.
        foreach(var run in Runs(outside)) foreach(var f in new[]{0d,.5,1}) {
            var x=run[(int)Math.Round((run.Count-1)*f)];if(!stops.Contains(x)) stops.Add(x);
        }
        return new(key,floor,outside,stops);static IEnumerable<List<float>> Runs(IReadOnlyList<float> xs){var run=new List<float>();foreach(var x in xs){if(run.Count>0&&x-run[^1]>2){yield return run;run=[];}run.Add(x);}if(run.Count>0) yield return run;}
    }
    /// <summary>
    /// Both ends must be places and every 2 px step between them present, e.g. 10 to 16 needs four
    /// places.
    /// </summary>
    internal bool CanWalk(float from,float to) => Places.Contains(from)&&Places.Contains(to)&&Places.Count(x=>x>=Math.Min(from,to)&&x<=Math.Max(from,to))==(int)(Math.Abs(from-to)/2)+1;
}
