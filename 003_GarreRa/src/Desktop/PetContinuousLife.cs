/*
 * Runs a desktop pet's ongoing behaviour on top of a PetIdleLife model. It keeps the pet idle,
 * walks it to a decoration and back along a precomputed route, plays short in-place responses to
 * incoming events, and moves it between supports using plans that are prepared on background tasks
 * and checked step by step. Configure installs the geometry and decides whether the pet stays put,
 * follows its support, resets, or hides until the layout settles. Tick advances whichever activity
 * is active, in priority order: an active transfer, then support recovery, then transfer
 * preparation, then the route or idle model, and finally autonomous routines. Observe and
 * ObserveActionReview consume event ids in strictly increasing order. Every visible change bumps
 * VisualVersion and drops the cached pixels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreRa.Desktop;
internal sealed class PetContinuousLife
{
    /// <summary>
    /// _observing is true only while Observe runs its Tick, so routines and transfer-preparation
    /// steps do not start in the same call as an event. _pendingAttentionUntil is a deadline, at
    /// most 450 ms ahead, during which a walking route may pause to look around.
    /// _attentionCooldownUntil spaces look-around responses 4000 ms apart.
    /// </summary>
    private readonly System.Random _routineRandom; private bool _observing; private readonly bool _autonomous; private long _routineClock, _lastRoutineAt, _pendingAttentionUntil, _attentionCooldownUntil;
    private double _routineRemaining; private GarreRa.Desktop.PetCompanionBinding.Action? _lastRoutineKind;
    /// <summary>
    /// _clock only moves forward (see Clock), so out-of-order now values never rewind any timer.
    /// _highWater is the largest event id consumed so far. _supportClock and _supportStable time
    /// how long a usable support has existed while the pet waits hidden.
    /// </summary>
    private long _clock, _lastRouteTick, _highWater, _peekCooldownUntil, _supportClock, _lastPlaneTick, _planeAttentionUntil;
    /// <summary>
    /// _invalidatingTransient is set only while UpdateTransientContent calls Configure, so that
    /// Configure takes its full path even though none of its inputs changed.
    /// </summary>
    private bool _configured, _reduced, _paused, _hasAnchor, _invalidatingTransient, _homeRight;
    private GarreRa.Desktop.PetDecorationLayout.Slot _slot; private GarreRa.Desktop.PetDecorationLayout.Box _screen;
    private GarreRa.Desktop.PetCompanionBinding.Plan? _plan;
    private List<GarreRa.Desktop.PetContinuousLife.Step>? _route, _contextResponse;
    private int _responseStep, _step, _supportEpoch, _planeStep;
    private double _responseElapsed, _stepElapsed, _supportStable, _planeElapsed, _planeResponseRemaining;
    private float _routeFloor, _homeX, _planeStartX;
    /// <summary>
    /// Last key, x, floor and facing captured when the pet was hidden. While it is set and no route
    /// or transfer is running, X, Floor and Right report this spot instead of the idle model's.
    /// </summary>
    private (string Key, float X, float Floor, bool Right)? _hiddenAt;
    /// <summary>
    /// Where the pet last rested relative to its owning module. Support recovery uses it to put the
    /// pet back at the same local offset.
    /// </summary>
    private SupportOrigin? _supportOrigin;
    private IReadOnlyList<GarreRa.Desktop.PetShellGeometry.Patch>? _cat;
    /// <summary>
    /// Overrides the configured module and beam level after a completed transfer, so SupportModule
    /// and UpperBeam follow the pet to its new support. Configure clears it on the first call, on
    /// reset, on a module or slot change, or when the leased module no longer passes SupportsRail.
    /// </summary>
    private (string Module, bool Upper)? _supportLease;
    private GarreRa.Desktop.PetSupportTransfer.Plan? _planePlan;
    private GarreRa.Desktop.PetPlaneTransfer.Cel? _planeResponse;
    private PlanePreparation? _planePreparation;
    /// <summary>
    /// How long a caller may wait before the next Tick. It is 200 ms when paused or reduced, and 0
    /// while a transfer is being prepared so that preparation advances as often as possible.
    /// Otherwise it is the time left in the current cel, clamped to 1..200. Example: a 180 ms step
    /// with 50 ms elapsed gives ceil(130) = 130.
    /// </summary>
    internal int NextSampleDelayMs
    {
        get
        {
            if(_paused||_reduced)return 200;if(PreparingTransfer)return 0;
            if(Transferring)return (int)System.Math.Clamp(System.Math.Ceiling(_planeResponseRemaining > 0 ? _planeResponseRemaining : PlaneCel.Duration - _planeElapsed), 1d, 200d);
            if(Busy)return (int)System.Math.Clamp(System.Math.Ceiling(_contextResponse != null ? CurrentStep.Duration - _responseElapsed : CurrentStep.Duration - _stepElapsed), 1d, 200d);
            // While hidden, the wait targets the next stability threshold: 500 ms, then 1500 ms.
            // With 1400 ms accumulated it returns 100; with 300 it returns 200 after the clamp.
            if(AwaitingSupport)return (int)System.Math.Clamp(System.Math.Ceiling((_supportStable < 500 ? 500 : 1500) - _supportStable), 1d, 200d);
            int next=Idle.NextSampleDelayMs;
            // An autonomous routine needs both its countdown to expire and 12 s of quiet since the
            // last presence event, so the wait targets whichever comes later, and is never longer
            // than the idle model's own delay.
            if(_autonomous && !_observing && Idle.State == GarreRa.Desktop.PetIdleLife.Mood.Awake)next=System.Math.Min(next, (int)System.Math.Clamp(System.Math.Ceiling(System.Math.Max(_routineRemaining, 12000 - (_clock - _lastPresenceAt))), 1d, 200d));
            return next;
        }
    }
    /// <summary>
    /// A running context response takes precedence over the route step it interrupts. When there is
    /// no response, _route must be non-null, which callers guarantee by checking Busy first.
    /// </summary>
    private GarreRa.Desktop.PetContinuousLife.Step CurrentStep => _contextResponse == null ? _route![_step] : _contextResponse[_responseStep];
    internal bool AwaitingSupport { get; private set; }
    /// <summary>
    /// True only while hidden and unpaused with at least one resting place available. The hiding
    /// itself does not depend on this property.
    /// </summary>
    internal bool NeedsSupportRecovery => AwaitingSupport && !_paused && _space.Places.Count > 0;
    internal int SupportReturns { get; private set; }
    internal int SupportFollows { get; private set; }
    internal GarreRa.Desktop.PetDecorationLayout.Resolved? Target { get; private set; }
    internal bool Busy => _route != null;
    /// <summary>
    /// Position comes from the first active source: transfer cel, then route step, then hidden
    /// anchor, then idle model. SupportOwner during a transfer is the cel's support; an empty
    /// support means airborne, so the source module is reported. Otherwise it is the beam module
    /// under X, falling back to SupportModule.
    /// </summary>
    internal bool Paused => _paused; internal float X => Transferring ? PlaneCel.X : Busy ? CurrentStep.X : _hiddenAt?.X ?? Idle.X; internal float AnchorX => X; internal string SupportOwner => Transferring ? (PlaneCel.Support.Length == 0 ? _planePlan!.From.Module : PlaneCel.Support) : GarreRa.Desktop.PetConnectedBeam.Owner(X, GarreRa.Desktop.PetConnectedBeam.Resolve(SupportModule, _modules, UpperBeam)).Key ?? SupportModule;
    /// <summary>
    /// HomeX is the route's return point, or the transfer's starting x; HomeRight exists only for
    /// routes. Both are null while idle.
    /// </summary>
    internal float Floor => Transferring ? PlaneCel.Floor : Busy ? _routeFloor : _hiddenAt?.Floor ?? Idle.Space.Floor; internal bool Right => Transferring ? PlaneCel.Right : Busy ? CurrentStep.Right : _hiddenAt?.Right ?? Idle.Right; internal bool FacingRight => Right; internal float? HomeX => Transferring ? _planeStartX : Busy ? _homeX : null; internal bool? HomeRight => Busy ? _homeRight : null;
    /// <summary>
    /// Each frame accessor yields null when not on a route or when the current step's frame field
    /// is -1, which Step uses to mean "not this kind of action".
    /// </summary>
    internal int? ActiveMouseFrame => Busy && CurrentStep.MouseFrame >= 0 ? CurrentStep.MouseFrame : null;
    internal int? ActiveYarnFrame => Busy && CurrentStep.YarnFrame >= 0 ? CurrentStep.YarnFrame : null;
    internal int? PostPlayFrame => Busy && CurrentStep.GroomFrame >= 0 ? CurrentStep.GroomFrame : null;
    internal int? ActiveBoxFrame => Busy && CurrentStep.BoxFrame >= 0 ? CurrentStep.BoxFrame : null; internal bool InBoxPeek => _contextResponse != null && ActionKind == GarreRa.Desktop.PetCompanionBinding.Action.Box; internal bool InContextResponse => _contextResponse != null; internal int AttentionResponses { get; private set; }
    internal int AutonomousVisits { get; private set; } internal int QuietChoices { get; private set; } internal double RoutineWait => _routineRemaining;
    internal int? ActiveSisalFrame => Busy && CurrentStep.SisalFrame >= 0 ? CurrentStep.SisalFrame : null;
    internal int? ActiveHammockFrame => Busy && CurrentStep.HammockFrame >= 0 ? CurrentStep.HammockFrame : null;
    internal int? ActiveMountedFrame => Busy && CurrentStep.MountedFrame >= 0 ? CurrentStep.MountedFrame : null;
    /// <summary>
    /// The first non-null action frame wins. Groom frames are left out and reported through
    /// PostPlayFrame instead.
    /// </summary>
    internal int? ActionFrame => ActiveMouseFrame ?? ActiveYarnFrame ?? ActiveBoxFrame ?? ActiveSisalFrame ?? ActiveHammockFrame ?? ActiveMountedFrame;
    /// <summary>
    /// Falls back to Hidden when no companion plan was resolved, so the Box and other checks that
    /// use ActionKind are false in that case.
    /// </summary>
    internal GarreRa.Desktop.PetCompanionBinding.Action ActionKind => _plan?.Action ?? GarreRa.Desktop.PetCompanionBinding.Action.Hidden;
    internal bool YarnReverse => _plan?.YarnReverse == true;
    internal bool BoxReverse => _plan?.BoxReverse == true;
    internal bool HammockReverse => _plan?.HammockReverse == true;
    /// <summary>
    /// Coarse stage of the pet; Step.Stage derives the route stages from which frame fields a step
    /// sets.
    /// </summary>
    internal enum RouteStage
    {
        Idle,
        Travel,
        Action,
        Groom,
        Transfer
    }

    /// <summary>
    /// The Phase label uses the transfer cel's own phase if it has one, and otherwise one of two
    /// generic labels depending on whether the cel has a support. On a route it uses the step's
    /// phase, and when idle it uses a fixed label per idle mood.
    /// </summary>
    internal RouteStage CurrentStage => Transferring ? RouteStage.Transfer : !Busy ? RouteStage.Idle : CurrentStep.Stage; internal string Phase => Transferring ? (PlaneCel.Phase.Length > 0 ? PlaneCel.Phase : PlaneCel.Support.Length == 0 ? "跨高度腾空" : "跨高度落沿") : Busy ? CurrentStep.Phase : Idle.State switch { GarreRa.Desktop.PetIdleLife.Mood.Hidden => "无安全落脚处", GarreRa.Desktop.PetIdleLife.Mood.Awake => "清醒待机", GarreRa.Desktop.PetIdleLife.Mood.Drowsy => "犯困", GarreRa.Desktop.PetIdleLife.Mood.Asleep => "睡眠", GarreRa.Desktop.PetIdleLife.Mood.Walking => "待机换位", _ => "待机动作" };
    internal int Accepted { get; private set; }
    internal int Observed { get; private set; } internal long VisualVersion { get; private set; }
    private readonly GarreRa.Desktop.OverlayCompanionEventGate _gate = new();
    private readonly GarreRa.Desktop.OverlayCompanionEventGate _presenceGate = new();
    /// <summary>
    /// Starting at -12000 means the 12 s quiet period that TryRoutine requires has already passed
    /// at clock 0. _bedEvents keeps recent event times while the pet rests in the hammock.
    /// </summary>
    private long _lastPresenceAt = -12000; private readonly System.Collections.Generic.List<long> _bedEvents = [];
    /// <summary>
    /// _content is always _baseContent followed by _transientContent. Both Configure and
    /// UpdateTransientContent rebuild it that way.
    /// </summary>
    private string _module = ""; private GarreRa.Desktop.PetShellGeometry.Module[] _modules = []; private GarreRa.Desktop.PetDecorationLayout.Resolved[] _decorations = []; private GarreRa.Desktop.PetDecorationLayout.Box[] _content = [], _baseContent = [], _transientContent = [];
    /// <summary>
    /// _space is the resting space with the current target's clearance applied; _travelSpace is the
    /// same support without that filter and is used to check walking.
    /// </summary>
    private GarreRa.Desktop.PetIdleSpace _space = new("", 0, [], []), _travelSpace = new("", 0, [], []);
    /// <summary>
    /// Fixed seed, so idle behaviour is repeatable for the same inputs and clock values.
    /// </summary>
    internal GarreRa.Desktop.PetIdleLife Idle { get; } = new PetIdleLife(731);
    internal string Status { get; private set; } = "等待同木沿的新事件";
    /// <summary>
    /// Lazily built union of every idle pose that ResolveSpace tests against toy pixels. It is
    /// built once and shared by all instances.
    /// </summary>
    private static readonly System.Lazy<System.Collections.Generic.IReadOnlyList<GarreRa.Desktop.PetShellGeometry.Patch>> OccupiedIdleEnvelope = new(BuildIdlePixels);
    /// <summary>
    /// Thirteen mouse-action poses, each shifted down 12 px into the 64 px idle-sprite box that
    /// World uses for steps that are not floor-relative.
    /// </summary>
    private static readonly System.Lazy<System.Collections.Generic.IReadOnlyList<GarreRa.Desktop.PetShellGeometry.Patch>[]> MouseSources = new(()=>Enumerable.Range(0,13).Select(frame=>(IReadOnlyList<GarreRa.Desktop.PetShellGeometry.Patch>)GarreRa.Desktop.PetPixelMouseAction.Cat(frame).Select(p=>p with{Y=p.Y+12}).ToArray()).ToArray());
    /// <summary>
    /// Starts a full 300000 ms cooldown in the past, so the first transfer attempt is not blocked.
    /// </summary>
    private long _lastPlaneAt = -300000;
    /// <summary>
    /// Seeds the routine generator and schedules the first routine wait. Both event gates are then
    /// observed once at time 0 with no ids.
    /// </summary>
    internal PetContinuousLife(bool autonomous = true, int seed = 0x1A3) { _autonomous=autonomous; _routineRandom=new System.Random(seed); ScheduleRoutine(); _gate.Observe([], false, 0); _presenceGate.Observe([], false, 0); }
    /// <summary>
    /// The routine wait is between 90000 and 180000 ms inclusive, because Random.Next excludes its
    /// upper bound.
    /// </summary>
    private void ScheduleRoutine() => _routineRemaining=_routineRandom.Next(90000,180001); private void Clock(long now) => _clock=System.Math.Max(_clock,now);
    /// <summary>
    /// Dropping _cat forces Cat() to rebuild the pixels for the current step or cel on the next
    /// read.
    /// </summary>
    private void Changed() { _cat=null!; VisualVersion++; }
    /// <summary>
    /// Decorations compare in order by choice, bounds and pixel sequence, so a reordered list
    /// counts as changed.
    /// </summary>
    private static bool SameProps(System.Collections.Generic.IReadOnlyList<GarreRa.Desktop.PetDecorationLayout.Resolved> a, System.Collections.Generic.IReadOnlyList<GarreRa.Desktop.PetDecorationLayout.Resolved> b) => a.Count==b.Count&&a.Zip(b).All(pair=>pair.First.Choice==pair.Second.Choice&&pair.First.Bounds==pair.Second.Bounds&&pair.First.Pixels.SequenceEqual(pair.Second.Pixels));
    /// <summary>
    /// Installs layout geometry and reconciles the pet's current activity with it. Any change
    /// outside the transient content cancels the route, response and transfer. The pet then either
    /// keeps its spot, follows a moved support, resets to a valid place, or hides and waits for
    /// RecoverSupport.
    /// </summary>
    internal void Configure(string module, IReadOnlyList<GarreRa.Desktop.PetShellGeometry.Module> modules, IReadOnlyList<GarreRa.Desktop.PetDecorationLayout.Resolved> decorations, GarreRa.Desktop.PetDecorationLayout.Box screen, IReadOnlyList<GarreRa.Desktop.PetDecorationLayout.Box> content, bool reduced, long now,
        bool reset=false, GarreRa.Desktop.PetDecorationLayout.Slot slot=GarreRa.Desktop.PetDecorationLayout.Slot.Top,
        IReadOnlyList<GarreRa.Desktop.PetDecorationLayout.Box>? transientContent=null)
    {
        Clock(now);
        // "same" ignores reduced, reset and transient content. Those are handled separately below.
        bool same=_configured&&_module==module&&_slot==slot&&_modules.SequenceEqual(modules)&&SameProps(_decorations,decorations)&&_screen==screen&&_baseContent.SequenceEqual(content);
        // Fast path: only the transient overlay changed, so UpdateTransientContent decides whether
        // the current activity survives without cancelling it.
        if(same&&_reduced==reduced&&!reset&&!_invalidatingTransient){UpdateTransientContent(transientContent??[],now);return;}
        // Captures the pose as it is now, before any field changes, because X, Floor and Right
        // read from the route, transfer or hidden state that is about to be cleared.
        float oldX=X; bool oldRight=Right; float oldFloor=Floor;string oldKey=_hiddenAt?.Key??(Transferring&&PlaneCel.Support.Length>0?PlaneCel.Support:Idle.Space.Key);bool first=!_configured;
        bool oldTransferring=Transferring; bool oldMoving=Busy||oldTransferring; bool oldHidden=Idle.State==PetIdleLife.Mood.Hidden&&!oldMoving;
        // A moving pose counts as grounded when any patch's bottom sits exactly on the floor.
        // During a transfer it is grounded when the current step's contact is Ground. A pet that
        // is idle and not moving counts as grounded.
        bool oldGeometryGrounded=oldTransferring ? TransferGrounded : !oldMoving || Cat().Any(p=>p.Y+p.Height==oldFloor);
        bool oldUpper=UpperBeam;var oldBeam=GarreRa.Desktop.PetConnectedBeam.Resolve(SupportModule,_modules,oldUpper);var oldOwner=GarreRa.Desktop.PetConnectedBeam.Owner(oldX,oldBeam);
        // During a transfer the owner is the cel's support module. If no beam module covers X, the
        // owner falls back to the configured support module.
        if(oldTransferring)oldOwner=_modules.FirstOrDefault(m=>m.Key==SupportOwner);
        if(oldOwner.Key==null)oldOwner=_modules.FirstOrDefault(m=>m.Key==SupportModule);
        // A transfer interrupted while already standing on its destination keeps that destination
        // as a lease, so the pet is re-seated there rather than at the source.
        if(oldTransferring && oldGeometryGrounded && PlaneCel.Support==_planePlan!.To.Module)
        {
            _supportLease=(_planePlan.To.Module,_planePlan.To.Upper);
            oldUpper=_planePlan.To.Upper;
        }
        if(first||reset||_module!=module||_slot!=slot||_supportLease is {} requestedLease&&!modules.Any(m=>m.Key==requestedLease.Module&&GarreRa.Desktop.PetConnectedBeam.SupportsRail(m))) _supportLease=null;
        // With the same module, the new owner is the module that owned the old pose; otherwise it
        // is the newly configured module. The beam level comes from the lease if one survived.
        var newOwner=modules.FirstOrDefault(m=>m.Key==(_module==module?oldOwner.Key:module));bool upper=_supportLease?.Upper??UsesUpperBeam(module,slot,decorations);
        // "carried" means the pet stays on the same module and the same beam level, so its
        // previous local offset still has meaning.
        bool carried=!first&&_module==module&&oldUpper==upper;
        // Records the pre-change spot relative to its owner module, for example an x 30 px right
        // of the owner's left edge.
        if(!oldHidden&&oldOwner.Key!=null)_supportOrigin=new SupportOrigin(oldOwner.Key,oldUpper,oldX-oldOwner.X,oldFloor-oldOwner.Y,oldRight,oldGeometryGrounded);
        // When the support changes, the origin becomes the centre of the new owner for the 96 px
        // footprint, for example width 300 gives local x 102. It is marked not grounded, so
        // recovery waits the longer 1500 ms.
        if(!carried&&newOwner.Key!=null)_supportOrigin=new SupportOrigin(module,upper,(newOwner.Width-96)/2f,0,oldRight,false);
        // The lists are copied into fresh arrays. TryBeginPlaneTransfer's validity check compares
        // these array references, so any Configure that reaches this point invalidates a pending
        // preparation.
        if(!same)
        {
            _module=module;_slot=slot;_modules=[.. modules];_decorations=[.. decorations];_screen=screen;_baseContent=[.. content];_transientContent=[.. transientContent??[]];
            _content=[.. _baseContent,.. _transientContent];SelectSupportTarget();_space=ResolveSpace();
        }
        else
        {
            _transientContent = [.. transientContent ?? []];
            _content=[.. _baseContent,.. _transientContent];SelectSupportTarget();_space=ResolveSpace();
        }
        // Bumping the epoch invalidates any transfer plan or preparation built against the old
        // layout. Both check the epoch before they continue.
        _supportEpoch++;
        CancelPlaneTransfer(); _configured=true;_reduced=reduced;_route=null;_step=0;_stepElapsed=0;_lastRouteTick=_clock;_contextResponse=null;_responseStep=0;_responseElapsed=0;_pendingAttentionUntil=0;
        _bedEvents.Clear();
        _routineClock=_clock;_supportStable=0;_supportClock=_clock;AwaitingSupport=false;
        // The pet stays on the same owner, but that owner's rectangle moved.
        bool movedFootprint=carried&&oldOwner.Key!=null&&newOwner.Key!=null&&(oldOwner.X!=newOwner.X||oldOwner.Y!=newOwner.Y);
        // The old spot is still valid as it is: same space key and floor, and the same x is still
        // a resting place.
        bool carriedSpace=!oldHidden && !movedFootprint && oldGeometryGrounded && _hasAnchor&&oldKey==_space.Key&&oldFloor==_space.Floor&&_space.Places.Contains(oldX);
        // Follows the owner's horizontal shift. Example: owner moves from X 100 to 140 and the pet
        // was at 160, so the candidate is 200.
        float movedX=oldX+(newOwner.X-oldOwner.X);
        // Following is allowed only when the floor moved by exactly the owner's vertical shift and
        // the shifted x is still a resting place.
        bool transform=!oldHidden&&carried&&oldGeometryGrounded&&_hasAnchor&&oldOwner.Key!=null&&newOwner.Key!=null&&_space.Floor == oldFloor + newOwner.Y - oldOwner.Y&&_space.Places.Contains(movedX);
        // Outcomes in order: first configure or reset without a keepable spot re-seats the pet
        // from scratch; a still-valid spot is kept; a moved support is followed; anything else
        // hides the pet at its old spot and waits for RecoverSupport.
        if(first||reset&&(oldHidden||!carriedSpace)){Idle.Configure(_space,reduced,_clock,true);_hasAnchor=Idle.State!=PetIdleLife.Mood.Hidden;_hiddenAt=null;Status="预览重置：在合法木沿停驻";AwaitingSupport=Idle.State==PetIdleLife.Mood.Hidden;}
        else if(carriedSpace){if(oldTransferring)Idle.RebindAt(_space,oldX,oldRight,reduced,_clock,false);else if(oldMoving)Idle.ResumeAt(_space,oldX,oldRight,reduced,_clock);else Idle.RebindAt(_space,oldX,oldRight,reduced,_clock,true);_hiddenAt=null;Status = oldMoving ? "路线已取消：在当前木沿停驻，不补播" : "布局已复核：保持当前位置";}
        else if(transform){Idle.RebindAt(_space,movedX,oldRight,reduced,_clock,!oldMoving);_hiddenAt=null;SupportFollows++;Status="跟随所属木沿：保留朝向与休息，不重播动作";}
        else{_hiddenAt=(oldKey,oldX,oldFloor,oldRight);Idle.Hide(_clock);AwaitingSupport=true;Status="落脚处正在变化：暂避，稳定后自动回来";}
        // BuildRoute's result is discarded here. Its effect is that, if only the mirrored variant
        // of a Box, Yarn or Hammock plan fits, _plan switches to that variant, so the accessory is
        // drawn in the orientation a later route will use.
        if(!_reduced&&Idle.State==PetIdleLife.Mood.Awake&&ActionKind is GarreRa.Desktop.PetCompanionBinding.Action.Box or GarreRa.Desktop.PetCompanionBinding.Action.Yarn or GarreRa.Desktop.PetCompanionBinding.Action.Hammock)BuildRoute();Idle.Paused=_paused;Changed();
    }
    /// <summary>
    /// Returns true while the pet waits hidden, which ends the Tick so nothing else advances. It
    /// returns true even when paused. Only time with a usable module and at least one resting place
    /// counts toward stability, at most 250 ms per call, so a long gap between ticks cannot jump
    /// past the threshold.
    /// </summary>
    private bool RecoverSupport()
    {
        long elapsed=System.Math.Clamp(_clock-_supportClock,0,250);_supportClock=_clock;if(!AwaitingSupport)return false;if(_paused)return true;
        var beam=GarreRa.Desktop.PetConnectedBeam.Resolve(SupportModule,_modules,UpperBeam);
        // Prefers the module recorded in the origin if it is still part of the connected beam, and
        // otherwise the support module.
        var module=beam.FirstOrDefault(m=>m.Key==_supportOrigin?.Key)is {Key: not null} owned?owned:_modules.FirstOrDefault(m=>m.Key==SupportModule);
        if(module.Key==null||_space.Places.Count==0){_supportStable=0;return true;}
        _supportStable+=elapsed;
        // Returns to the recorded local x when the origin belongs to this module and beam level.
        // Otherwise it uses the module's centre for a 96 px footprint.
        var origin=_supportOrigin;float denseX=origin?.Key==module.Key&&origin.Value.Upper==UpperBeam?origin.Value.LocalX:(module.Width-96)/2f;float preferred=module.X+denseX;
        // Picks the resting place nearest the preferred x, with ties going to the smaller x. An
        // exact restoration needs a grounded origin on the same module and level, the same floor
        // offset, and the preferred x itself available.
        var place=_space.Places.OrderBy(x=>System.Math.Abs(x-preferred)).ThenBy(x=>x).First();bool sameRestoredSupport=origin is {Key: var key,Upper: var upper,Grounded: true}&&key==module.Key&&upper==UpperBeam&&module.Y+origin.Value.FloorOffset==_space.Floor&&place==preferred;
        // An exact return to the old spot needs 500 ms of stability; any other placement needs
        // 1500 ms.
        if(_supportStable<(sameRestoredSupport?500:1500))return true;
        // If the idle model refuses the place, the pet stays hidden and the check repeats on the
        // next tick, with stability already accumulated.
        if(!Idle.RebindAt(_space,place,origin?.Right==true,_reduced,_clock,false))return true;Idle.Paused=_paused;_hasAnchor=true;_hiddenAt=null;AwaitingSupport=false;SupportReturns++;
        // Refreshing _lastPresenceAt and rescheduling means autonomous routines wait again after
        // the pet reappears.
        _supportOrigin=new(module.Key,UpperBeam,place-module.X,_space.Floor-module.Y,Idle.Right,true);_lastPresenceAt=_clock;ScheduleRoutine();_pendingAttentionUntil=0;
        Status = sameRestoredSupport ? "原木沿恢复：回到原落脚处休息" : "布局已稳定：在安全木沿重新伏下";
        Changed();return true;
    }
    /// <summary>
    /// Builds the resting space for the support with the target decoration removed from the
    /// obstacles. That space becomes _travelSpace. Its places are then narrowed to those where no
    /// idle pose would overlap the target's resting pixels. For yarn, both orientations' resting
    /// pixels are tested, so either mirrored route stays possible.
    /// </summary>
    private GarreRa.Desktop.PetIdleSpace ResolveSpace()
    {
        var selected=(Target?.Pixels?.Count ?? 0)>0?Target:null;
        var props=selected==null?_decorations:[.. _decorations.Where(d=>d!=selected)];
        var basis=GarreRa.Desktop.PetIdleSpace.Resolve(SupportModule,_modules,props,_screen,_content,UpperBeam);_travelSpace=basis;
        // Without a drawn target, or with no places at all, resting and travel spaces are
        // identical.
        if(selected == null || basis.Places.Count == 0)return basis;
        var toys=_plan is {Action: GarreRa.Desktop.PetCompanionBinding.Action.Yarn}
            ? GarreRa.Desktop.PetContinuousLife.RestPixels(_plan) .Concat(GarreRa.Desktop.PetContinuousLife.RestPixels(_plan with{YarnReverse=!_plan.YarnReverse})).ToArray()
            : selected.Pixels;
        var toyBounds=new GarreRa.Desktop.PetDecorationLayout.Box(toys.Min(p=>p.X),toys.Min(p=>p.Y),toys.Max(p=>p.X+p.Width)-toys.Min(p=>p.X),toys.Max(p=>p.Y+p.Height)-toys.Min(p=>p.Y));
        // A place is rejected only if the 96x64 footprint box meets the toy bounds and some 2x2
        // envelope cell actually touches a toy patch. The cheap box test short-circuits the
        // per-cell test.
        var safe=basis.Places.Where(x=>!(new GarreRa.Desktop.PetDecorationLayout.Box(x,basis.Floor-64,96,64).Intersects(toyBounds)&&OccupiedIdleEnvelope.Value.Any(p=>toys.Any(toy=>new GarreRa.Desktop.PetDecorationLayout.Box(x+p.X,basis.Floor-64+p.Y,p.Width,p.Height).Intersects(new GarreRa.Desktop.PetDecorationLayout.Box(toy.X,toy.Y,toy.Width,toy.Height)))))).ToArray();
        var occupied=new System.Collections.Generic.List<float>();int start=0;
        // Splits safe places into runs spaced exactly 2 px apart and marks each run's first,
        // middle and last place as occupied. Example: 10,12,14,16,30 gives runs 10..16 and 30, so
        // occupied is 10, 12, 16, 30 (duplicates are skipped).
        for(int i=0;i<safe.Length;i++)if(i+1>=safe.Length||safe[i+1]-safe[i]!=2){foreach(int shoulder in new[]{start,start+(i-start)/2,i})if(!occupied.Contains(safe[shoulder]))occupied.Add(safe[shoulder]);start=i+1;}
        return new(SupportModule,basis.Floor,safe,occupied);
    }
    /// <summary>
    /// Collects the idle, sleep, transition, walking, stretching, alert and box-return-turn poses,
    /// then rasterises each one, plain and mirrored, onto a 2 px grid in the 96x64 idle box.
    /// Mirroring uses 94 - x so a 2 px cell at x maps onto the opposite 2 px cell. Turn cels are
    /// floor-relative, so they are shifted down 64.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<GarreRa.Desktop.PetShellGeometry.Patch> BuildIdlePixels()
    {
        System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<GarreRa.Desktop.PetShellGeometry.Patch>> poses=[];
        foreach(var mood in new[]{GarreRa.Desktop.PetIdleLife.Mood.Awake,GarreRa.Desktop.PetIdleLife.Mood.Drowsy})
            for(int phase=0;phase<=6;phase++)poses.Add(GarreRa.Desktop.PetIdleSprites.Local(mood,0,phase,false));
        foreach(int phase in new[]{0,1,8,9,10})poses.Add(GarreRa.Desktop.PetIdleSprites.Local(GarreRa.Desktop.PetIdleLife.Mood.Asleep,0,phase,false));
        foreach(var mood in new[]{GarreRa.Desktop.PetIdleLife.Mood.Rising,GarreRa.Desktop.PetIdleLife.Mood.Settling,GarreRa.Desktop.PetIdleLife.Mood.Waking})
            for(int c=0;c<3;c++){poses.Add(GarreRa.Desktop.PetIdleSprites.Local(mood,c,0,false));if(mood==GarreRa.Desktop.PetIdleLife.Mood.Waking)poses.Add(GarreRa.Desktop.PetIdleSprites.Local(mood,c,8,false));}
        for(int cel=0;cel<8;cel++)
        {poses.Add(GarreRa.Desktop.PetIdleSprites.Local(GarreRa.Desktop.PetIdleLife.Mood.Walking,cel,0,false));poses.Add(GarreRa.Desktop.PetIdleSprites.Local(GarreRa.Desktop.PetIdleLife.Mood.Stretching,cel,0,false));poses.Add(GarreRa.Desktop.PetIdleSprites.Local(GarreRa.Desktop.PetIdleLife.Mood.Stretching,cel,8,false));}
        poses.Add(GarreRa.Desktop.PetIdleSprites.Local(GarreRa.Desktop.PetIdleLife.Mood.Alert,0,0,true));
        for(int frame=0;frame<6;frame++)poses.Add(GarreRa.Desktop.PetBoxReturnTurn.Cat(frame).Select(p=>p with{Y=p.Y+64}).ToArray());
        var envelope=new System.Collections.Generic.HashSet<(float X,float Y)>();
        foreach(var pose in poses)foreach(bool mirrored in new[]{false,true})
            foreach(var p in pose)for(float y=p.Y;y<p.Y+p.Height;y+=2)for(float x=p.X;x<p.X+p.Width;x+=2)
                envelope.Add((mirrored?94-x:x,y));
        return envelope.Select(p=>new GarreRa.Desktop.PetShellGeometry.Patch(p.X,p.Y,2,2,0)).ToArray();
    }
    /// <summary>
    /// Handles design-review events. Ids must be positive and larger than any seen before; a
    /// rejected id leaves _highWater unchanged. An event is visible only if it happened within the
    /// last 5000 ms and not in the future, and the pet is configured, unreduced, unpaused and
    /// shown. When visible and awake, it starts a full route to the target if the event gate
    /// accepts it.
    /// </summary>
    internal bool ObserveActionReview(long id,long occurredAt,long now,bool history=false)
    {
        Tick(now); Observed++;
        if(id<=0||id<=_highWater){Status="重复或乱序事件：不重播";return false;}
        _highWater=id;
        bool visible=_configured&&!history&&!_reduced&&!_paused&&occurredAt<=_clock&&occurredAt>=_clock-5000&&Idle.State!=GarreRa.Desktop.PetIdleLife.Mood.Hidden;
        // Events that cannot start a route are still recorded by the gate as not accepted. The one
        // exception: while resting in the box on a peekable frame, with no response running and
        // the 6000 ms peek cooldown passed, it plays the peek frames and then resumes. It still
        // returns false because no route started.
        if(!visible||Busy||Transferring){_gate.Observe([id],false,_clock);if(visible&&Busy&&ActiveBoxFrame is int hostedBoxFrame &&GarreRa.Desktop.PetPixelBoxAction.CanPeek(hostedBoxFrame)&&_contextResponse==null&&_clock>=_peekCooldownUntil){_contextResponse=Enumerable.Range(GarreRa.Desktop.PetPixelBoxAction.PeekStartFrame,GarreRa.Desktop.PetPixelBoxAction.PeekEndFrame-GarreRa.Desktop.PetPixelBoxAction.PeekStartFrame+1).Select(frame=>BoxStep(_plan!,frame,"箱内回应：探头后继续休息")).ToList();_responseStep=0;_responseElapsed=0;_peekCooldownUntil=_clock+6000;Status="箱内新事件：短暂探头，随后继续休息";Changed();return false;}Status=Busy?"路线进行中：事件已消费，不排队":history?"历史事件：不播放":"当前事件不可用：不补播";return false;}
        // A pet that is not awake lets the idle model react in place instead of routing.
        if(Idle.State != GarreRa.Desktop.PetIdleLife.Mood.Awake){_gate.Observe([id],false,_clock);bool cue=Idle.Event(id,occurredAt,_clock,false);Status=Idle.LastEvent;Changed();return cue;}
        // The gate is told whether a route exists, so its accept decision, including any cooldown
        // it keeps, applies only to events that could actually play.
        var route=BuildRoute();bool accepted=_gate.Observe([id],route!=null,_clock);
        if(route==null){bool fallback=Idle.Event(id,occurredAt,_clock,false);Status="没有完整同木沿路线，仅原地关注";Changed();return fallback;}
        if(!accepted){Status="冷却或连续事件：不补播";return false;}
        StartRoute(route);
        Status = ActionKind switch {
            GarreRa.Desktop.PetCompanionBinding.Action.Bell => "设计检查：落稳后轻碰铃铛，再退回木沿",
            GarreRa.Desktop.PetCompanionBinding.Action.Upper or GarreRa.Desktop.PetCompanionBinding.Action.Lower => "设计检查：边缘探身拨羽毛，再收爪回位",
            GarreRa.Desktop.PetCompanionBinding.Action.Box => "新事件：走近纸箱、箱内休息，再出箱回到原位",
            GarreRa.Desktop.PetCompanionBinding.Action.Yarn => "新事件：走近玩球、整理爪子，再回到原位",
            GarreRa.Desktop.PetCompanionBinding.Action.Sisal => "新事件：走近麻绳、伸背磨爪，再回到原位",
            GarreRa.Desktop.PetCompanionBinding.Action.Hammock => "新事件：走近吊床、安静歇一会儿，再回到原位",
            _ => "新事件：同木沿靠近、嗅闻，再回到原位",
        };
        Changed();return true;
    }
    /// <summary>
    /// Captures the home x, facing and floor that the route returns to and that Tick hands back to
    /// the idle model at the end. The idle model is paused for the duration.
    /// </summary>
    private void StartRoute(List<GarreRa.Desktop.PetContinuousLife.Step> route)
    {
        CancelPlanePreparation();
        _homeX=Idle.X;_homeRight=Idle.Right;_routeFloor=_space.Floor;_route=route;_step=0;_stepElapsed=0;_lastRouteTick=_clock;Idle.Paused=true;_pendingAttentionUntil=0;
        _bedEvents.Clear();
        Accepted++;Changed();
    }
    /// <summary>
    /// Handles presence events, which produce in-place attention rather than new routes. The id
    /// rules and visibility window match ObserveActionReview. The presence gate accepts only when
    /// the pet is idle and visible.
    /// </summary>
    internal bool Observe(long id,long occurredAt,long now,bool history=false)
    {
        _observing=true;try{Tick(now);}finally{_observing=false;}Observed++;
        if(id<=0||id<=_highWater){Status="重复或乱序事件：不重播";return false;}
        _highWater=id;
        bool visible=_configured&&!history&&!_reduced&&!_paused&&occurredAt<=_clock&&occurredAt>=_clock-5000&&Idle.State!=GarreRa.Desktop.PetIdleLife.Mood.Hidden;
        bool firstSign=_presenceGate.Observe([id],visible&&!Busy&&!Transferring,_clock);
        if(!visible){Status="历史、暂停或不可见事件：已消费，不补播";return false;}
        // Any visible presence resets the 12 s quiet clock and abandons a transfer that is still
        // being prepared.
        _lastPresenceAt=_clock;CancelPlanePreparation();
        if(Transferring)return ObservePlanePresence();
        // When idle, the pet reacts on every event while asleep, waking or stretching. When awake,
        // it reacts only when the presence gate accepted, to avoid lifting its head again and
        // again.
        if(!Busy){bool firstRecognition=Idle.State is GarreRa.Desktop.PetIdleLife.Mood.Asleep or GarreRa.Desktop.PetIdleLife.Mood.Waking or GarreRa.Desktop.PetIdleLife.Mood.Stretching;if(!firstRecognition&&!firstSign){Status="已经察觉到活动：保持当前姿态，不反复抬头";return false;}bool cue=Idle.Event(id,occurredAt,_clock,false);Status=Idle.LastEvent;if(cue)AttentionResponses++;Changed();return cue;}
        // In the hammock's resting frames, events are counted over a 20000 ms window. The third
        // one jumps the route to the hammock exit frame, so the pet gets up and walks home.
        if(ActiveHammockFrame is int hammockFrame&&GarreRa.Desktop.PetPixelHammockAction.IsResting(hammockFrame))
        {_bedEvents.RemoveAll(at=>at<_clock-20000);_bedEvents.Add(occurredAt);
            if(_bedEvents.Count>=3){_contextResponse=null;_responseStep=0;_responseElapsed=0;
                _step=_route!.FindIndex(s=>s.HammockFrame==GarreRa.Desktop.PetPixelHammockAction.ExitStartFrame);_stepElapsed=0;_lastRouteTick=_clock;_bedEvents.Clear();AttentionResponses++;Status="吊床里连续有动静：醒醒神，回木沿看看";Changed();return true;}
                if(InContextResponse){Status="已经听见：继续当前小回应，不排队";return false;}
            int phase=GarreRa.Desktop.PetPixelHammockAction.Cels[hammockFrame].Phase;
            // Smaller cue: a rest cel of phase 6 when currently in phase 5 or 6, otherwise phase
            // 3, framed by the current pose for 100 and 220 ms.
            int burrow=System.Array.FindIndex(GarreRa.Desktop.PetPixelHammockAction.Cels,c=>c.Pose=="Rest"&&c.Phase==(phase is 5 or 6?6:3));var current=_route![_step];return BeginContextResponse([current with{Duration=100},LowerStep(_plan!,burrow) with{Duration=200},current with{Duration=220}],"吊床里耳朵动了动，继续原来的休息");}
        if(InContextResponse){Status="已在回应：新事件已消费，不重复启动";return false;}
        // In the box, a peekable frame plays the full peek range once per 6000 ms.
        if(ActiveBoxFrame is int boxFrame&&GarreRa.Desktop.PetPixelBoxAction.CanPeek(boxFrame)&&_clock>=_peekCooldownUntil){_peekCooldownUntil=_clock+6000;return BeginContextResponse(Enumerable.Range(GarreRa.Desktop.PetPixelBoxAction.PeekStartFrame,GarreRa.Desktop.PetPixelBoxAction.PeekEndFrame-GarreRa.Desktop.PetPixelBoxAction.PeekStartFrame+1).Select(frame=>BoxStep(_plan!,frame,"箱内回应：探头后继续休息")).ToList(),"箱内听见新动静：探头后继续原休息");}
        if(PostPlayFrame is int groomFrame&&_clock>=_attentionCooldownUntil){
            // Builds the grooming recovery sequence as floor-relative patches around the current x
            // and route floor. If any step would be unsafe, the event is dropped without a
            // response and without starting the cooldown.
            var response=GarreRa.Desktop.PetPostPlaySprites.RecoverySequence(groomFrame).Select(c=>{var cat=GarreRa.Desktop.PetCompanionBinding.PostPlayCat(_plan!,c.Item1).Select(p=>p with{X=p.X-X,Y=p.Y-_routeFloor}).ToArray();return new GarreRa.Desktop.PetContinuousLife.Step(X,Right,c.Item2,"整理爪子时抬头关注",cat,true,GroomFrame:c.Item1,AllowYarnDockContact:true);}).ToList();
            if(!response.All(s=>SafeStep(s,_routeFloor,_plan!,RestPixels(_plan!))))return false;
            _attentionCooldownUntil=_clock+4000;return BeginContextResponse(response,"先放稳爪子，抬头看看，再继续原来的整理");
        }
        // While walking, the event opens a 450 ms window. The look response starts now if the
        // current cel allows it, or at a later step boundary inside the window (see Tick).
        if(CurrentStage==RouteStage.Travel&&_clock>=_attentionCooldownUntil){_pendingAttentionUntil=_clock+450;if(TryWalkingAttention())return true;Status="走动时听见了：在当前半步落稳后看看";return false;}
        Status="正在接触或腾空：保持动作，新事件已消费，不排队";return false;
    }
    /// <summary>
    /// Suspends the route at its current step. Tick plays the response and then resumes the same
    /// step with the time left over.
    /// </summary>
    private bool BeginContextResponse(System.Collections.Generic.List<GarreRa.Desktop.PetContinuousLife.Step> response,string status)
    {
        _contextResponse=response;_responseStep=0;_responseElapsed=0;_pendingAttentionUntil=0;AttentionResponses++;Status=status;Changed();return true;
    }
    /// <summary>
    /// Plays only within the pending window and only on plain floor-anchored walking cels 0 or 4,
    /// so the turn begins from a planted stance. Outside the window the pending flag is cleared.
    /// </summary>
    private bool TryWalkingAttention()
    {
        if(_pendingAttentionUntil==0)return false;if(_clock>_pendingAttentionUntil){_pendingAttentionUntil=0;return false;}
        var original=_route![_step];if(original.Stage!=RouteStage.Travel||original.FloorRelative)return false;
        if(!new[]{0,4}.Any(c=>original.Source.SequenceEqual(GarreRa.Desktop.PetIdleSprites.Local(GarreRa.Desktop.PetIdleLife.Mood.Walking,c,0,false))))return false;
        List<GarreRa.Desktop.PetContinuousLife.Step> response=[];
        // Turns toward the viewer and back: cels 0-1-2-3-2-1-0 with holds adding up to 1080 ms,
        // the longest hold on the middle cel.
        int[] cels=[0,1,2,3,2,1,0],holds=[90,110,180,320,180,110,90];
        // Turn cels are floor-relative, so right-facing is mirrored here within the 96 px width
        // rather than by World.
        for(int i=0;i<cels.Length;i++)response.Add(new(original.X,original.Right,holds[i],"落稳后朝这边看看",GarreRa.Desktop.PetBoxReturnTurn.Cat(cels[i]).Select(p=>p with{X=original.Right?96-p.X-p.Width:p.X}).ToArray(),true));
        // Any unsafe cel drops the attempt and clears the window, so it is not retried at later
        // step boundaries.
        if(!response.All(s=>SafeStep(s,_routeFloor,_plan!,RestPixels(_plan!)))){_pendingAttentionUntil=0;return false;}
        _attentionCooldownUntil=_clock+4000;return BeginContextResponse(response,"脚步落稳，朝这边看看，再继续走");
    }
    /// <summary>
    /// Starts an autonomous activity once the countdown has expired, 12 s have passed without
    /// presence, and the pet is awake. A new countdown is drawn first, and one attempt in three is
    /// simply skipped.
    /// </summary>
    private void TryRoutine()
    {
        if(!_autonomous||_observing||_routineRemaining>0||_clock-_lastPresenceAt<12000||Idle.State!=GarreRa.Desktop.PetIdleLife.Mood.Awake)return;
        ScheduleRoutine();if(_routineRandom.Next(3)==0){QuietChoices++;Status="还想安静待一会儿";return;}
        // Alternates activities: a transfer is tried first unless the last transfer happened after
        // the last toy visit. If that first choice fails, the other kind is the fallback.
        bool transferFirst=_lastPlaneAt<=_lastRoutineAt;
        if(transferFirst&&TryBeginPlaneTransfer(true))return;
        TryRoutineToys(transferFirst);
    }
    /// <summary>
    /// Tries decorations on the current beam in random order and starts the first one that yields a
    /// complete route. Target, plan and spaces are changed for each trial and restored if none
    /// succeeds.
    /// </summary>
    private void TryRoutineToys(bool transferFirst)
    {
        bool upper=UpperBeam;var beam=GarreRa.Desktop.PetConnectedBeam.Resolve(SupportModule,_modules,upper);
        // Only toy kinds in the Mouse..Hammock range that are drawn, attached to a module of the
        // connected beam, and on the pet's beam level are candidates.
        var choices=_decorations.Where(d=>beam.Any(m=>m.Key==d.Choice.Module)&&d.Pixels.Count>0&&CandidateOnBeam(d,upper)
            && d.Choice.Kind is>= GarreRa.Desktop.PetDecorationLayout.Kind.Mouse and<=GarreRa.Desktop.PetDecorationLayout.Kind.Hammock).OrderBy(_=>_routineRandom.Next()).ToArray();
        var originalTarget=Target;var originalPlan=_plan;var originalSpace=_space;var originalTravel=_travelSpace;
        foreach(var d in choices)
        {
            // The plan's floor must match the pet's current floor, because routes never change
            // height.
            var plan=GarreRa.Desktop.PetCompanionBinding.Resolve(d.Choice.Module,d.Choice.Slot,_modules,_decorations,_screen,_content);if(!plan.Visible||plan.Floor!=Idle.Space.Floor)continue;
            // The same action is not repeated within 300000 ms of the last routine.
            if(plan.Action==_lastRoutineKind&&_clock-_lastRoutineAt<300000)continue;
            // Excluding the new target can change the spaces. The pet's current x must still be a
            // resting place and a walkable place, or the route could not start from it.
            Target=d;_plan=plan;_space=ResolveSpace();if(!Idle.Space.Places.Contains(Idle.X)||!_travelSpace.Places.Contains(Idle.X))continue;
            var route=BuildRoute();if(route==null)continue;_lastRoutineKind=plan.Action;_lastRoutineAt=_clock;AutonomousVisits++;StartRoute(route);
            Status="自己想去"+(plan.Action==GarreRa.Desktop.PetCompanionBinding.Action.Sisal?"伸背磨磨爪":plan.Action==GarreRa.Desktop.PetCompanionBinding.Action.Hammock?"吊床歇一会儿":plan.Action==GarreRa.Desktop.PetCompanionBinding.Action.Box?"纸箱里躲一会儿":plan.Action==GarreRa.Desktop.PetCompanionBinding.Action.Yarn?"追玩毛线球":plan.Action==GarreRa.Desktop.PetCompanionBinding.Action.Bell?"听听铃铛":plan.Action is GarreRa.Desktop.PetCompanionBinding.Action.Upper or GarreRa.Desktop.PetCompanionBinding.Action.Lower?"扒拉边上的羽毛":"闻闻布老鼠");
            return;
        }
        Target=originalTarget;_plan=originalPlan;_space=originalSpace;_travelSpace=originalTravel;
        if(!transferFirst&&TryBeginPlaneTransfer(false))return;QuietChoices++;Status="这会儿安静休息，暂时不玩";
    }
    /// <summary>
    /// Returns null unless a drawn target, a visible plan of a routable action, and matching floors
    /// all line up. If the plan's own orientation fails for Box, Yarn or Hammock, it tries the
    /// mirrored variant and keeps that variant in _plan when it works.
    /// </summary>
    private List<GarreRa.Desktop.PetContinuousLife.Step>? BuildRoute()
    {
        if(Target?.Pixels==null||Target.Pixels.Count==0||_plan is not{Visible:true}
            ||_plan.Action is not(GarreRa.Desktop.PetCompanionBinding.Action.Upper or GarreRa.Desktop.PetCompanionBinding.Action.Lower or GarreRa.Desktop.PetCompanionBinding.Action.Bell or GarreRa.Desktop.PetCompanionBinding.Action.Mouse or GarreRa.Desktop.PetCompanionBinding.Action.Yarn or GarreRa.Desktop.PetCompanionBinding.Action.Box or GarreRa.Desktop.PetCompanionBinding.Action.Sisal or GarreRa.Desktop.PetCompanionBinding.Action.Hammock)
            ||_plan.Floor!=_space.Floor||Idle.Space.Floor!=_space.Floor)return null;
        var route=BuildActionRoute(_plan);
        if(route!=null||MountedAction(_plan)||_plan.Action is GarreRa.Desktop.PetCompanionBinding.Action.Mouse or GarreRa.Desktop.PetCompanionBinding.Action.Sisal)return route;
        // Each toy has its own reverse flag. Box is the remaining case reaching here, so it falls
        // through to BoxReverse.
        var variant=_plan.Action==GarreRa.Desktop.PetCompanionBinding.Action.Yarn?_plan with{YarnReverse=!_plan.YarnReverse}:_plan.Action==GarreRa.Desktop.PetCompanionBinding.Action.Hammock?_plan with{HammockReverse=!_plan.HammockReverse}:_plan with{BoxReverse=!_plan.BoxReverse};
        // A mirrored box whose envelope does not fit is rejected before building its route.
        if(variant.Action==GarreRa.Desktop.PetCompanionBinding.Action.Box&&!BoxEnvelopeSafe(variant))return null;
        route=BuildActionRoute(variant);if(route!=null)_plan=variant;return route;
    }
    /// <summary>
    /// Mouse and Yarn fall to the default arm and use the walk-to-dock builder.
    /// </summary>
    private List<GarreRa.Desktop.PetContinuousLife.Step>? BuildActionRoute(GarreRa.Desktop.PetCompanionBinding.Plan plan)=>plan.Action switch
    {
        GarreRa.Desktop.PetCompanionBinding.Action.Upper or GarreRa.Desktop.PetCompanionBinding.Action.Lower or GarreRa.Desktop.PetCompanionBinding.Action.Bell => BuildMountedRoute(plan),
        GarreRa.Desktop.PetCompanionBinding.Action.Box => BuildBoxRoute(plan),
        GarreRa.Desktop.PetCompanionBinding.Action.Sisal or GarreRa.Desktop.PetCompanionBinding.Action.Hammock => BuildLowerRoute(plan),
        _ => BuildRoute(plan),
    };
    /// <summary>
    /// The reverse box reflects the cel's offset within the layout. Example: cel X 10 gives 112 -
    /// 10 - 96 = 6 past the target's left edge.
    /// </summary>
    private static float BoxAnchor(GarreRa.Desktop.PetCompanionBinding.Plan plan,int frame)=>plan.Target.Bounds.X+(plan.BoxReverse?112-GarreRa.Desktop.PetPixelBoxAction.Cels[frame].X-96:GarreRa.Desktop.PetPixelBoxAction.Cels[frame].X);
    /// <summary>
    /// Rebases the box cel's world patches onto its anchor and floor, so World can place them as
    /// floor-relative. Facing is the cel's own facing XOR the reverse flag, and the phase label
    /// follows the frame's pose.
    /// </summary>
    private static GarreRa.Desktop.PetContinuousLife.Step BoxStep(GarreRa.Desktop.PetCompanionBinding.Plan plan,int frame,string? phase=null)
    {var cel=GarreRa.Desktop.PetPixelBoxAction.Cels[frame];float x=BoxAnchor(plan,frame);var cat=GarreRa.Desktop.PetCompanionBinding.Cat(plan,frame).Select(p=>p with{X=p.X-x,Y=p.Y-plan.Floor}).ToArray();return new(x,cel.Right^plan.BoxReverse,cel.Duration,phase??(GarreRa.Desktop.PetPixelBoxAction.IsIdleFrame(frame)||cel.Pose==GarreRa.Desktop.PetPixelBoxAction.Pose.Hidden?"箱内安静休息":frame<GarreRa.Desktop.PetPixelBoxAction.IdleStartFrame?"靠近并进入纸箱":cel.Pose is GarreRa.Desktop.PetPixelBoxAction.Pose.Peek or GarreRa.Desktop.PetPixelBoxAction.Pose.Look or GarreRa.Desktop.PetPixelBoxAction.Pose.Track or GarreRa.Desktop.PetPixelBoxAction.Pose.Glance?"探头观察":"转身出箱，重新落脚"),cat,true,BoxFrame:frame);}
    /// <summary>
    /// The full box-action envelope must stay 4 px inside the module's edges and on screen, and
    /// must not touch content, other drawn decorations, or other modules.
    /// </summary>
    private bool BoxEnvelopeSafe(GarreRa.Desktop.PetCompanionBinding.Plan plan)
    {
        var e=GarreRa.Desktop.PetPixelBoxAction.Envelope;var box=new GarreRa.Desktop.PetDecorationLayout.Box(plan.Target.Bounds.X+(plan.BoxReverse?112-e.X-e.W:e.X),plan.Floor+e.Y,e.W,e.H);
        return box.X>=plan.Module.X+4&&box.X+box.W<=plan.Module.X+plan.Module.Width-4&&_screen.Contains(box)&&!_content.Any(box.Intersects)&&!_decorations.Any(d=>d!=Target&&d.Pixels.Count>0&&box.Intersects(d.Bounds))&&!_modules.Any(m=>m.Key!=plan.Module.Key&&box.Intersects(new(m.X,m.Y,m.Width,m.Height)));
    }
    /// <summary>
    /// Sequence: notice, rise, turn, walk to the box dock, turn to face the box, settle, play the
    /// box frames, rise at the dock, walk home, restore facing, settle. The whole route is returned
    /// only if every step passes SafeStep.
    /// </summary>
    private List<GarreRa.Desktop.PetContinuousLife.Step>? BuildBoxRoute(GarreRa.Desktop.PetCompanionBinding.Plan plan)
    {
        if(!BoxEnvelopeSafe(plan))return null;
        float start=Idle.X,x=start;bool right=Idle.Right;float dock=BoxAnchor(plan,0);if(!_travelSpace.CanWalk(x,dock))return null;
        var route=new List<GarreRa.Desktop.PetContinuousLife.Step>();var rest=RestPixels(plan);
        void One(GarreRa.Desktop.PetIdleLife.Mood mood,int cel,int duration,string phase,int micro=0)=>route.Add(new(x,right,duration,phase,GarreRa.Desktop.PetIdleSprites.Local(mood,cel,micro,false),false));
        void Orient(bool desired,string phase)
        {
            if(desired==right)return;
            // Six turn cels at 90 ms. Facing switches after the third cel, and turning left plays
            // the cels in reverse.
            for(int frame=0;frame<6;frame++)route.Add(new(x,frame<3?right:desired,90,phase,GarreRa.Desktop.PetBoxReturnTurn.Cat(desired?frame:5-frame),true));
            right=desired;
        }
        // Steps 2 px per 100 ms walking cel. The loop ends only when x lands exactly on the
        // destination.
        void Walk(float destination,string phase){int frame=0;while(x!=destination){x+=System.Math.Sign(destination-x)*2;One(GarreRa.Desktop.PetIdleLife.Mood.Walking,frame++%8,100,phase);}}
        One(GarreRa.Desktop.PetIdleLife.Mood.Awake,0,120,"察觉纸箱",Idle.Micro);for(int cel=0;cel<3;cel++)One(GarreRa.Desktop.PetIdleLife.Mood.Rising,cel,180,"起身");
        if(x!=dock){Orient(dock>x,"转向纸箱");Walk(dock,"");}Orient(!plan.BoxReverse,"对准纸箱");for(int cel=0;cel<3;cel++)One(GarreRa.Desktop.PetIdleLife.Mood.Settling,cel,180,"纸箱前伏下");
        foreach(var (frame,_) in GarreRa.Desktop.PetPixelBoxAction.Sequence)route.Add(BoxStep(plan,frame));
        // The box frames move the anchor around, so position and facing are reset to the dock pose
        // before walking home.
        x=dock;right=!plan.BoxReverse;for(int cel=0;cel<3;cel++)One(GarreRa.Desktop.PetIdleLife.Mood.Rising,cel,180,"出箱后起身");
        if(x!=start){Orient(start>x,"转身回位");Walk(start,"");}Orient(Idle.Right,"恢复朝向");for(int cel=0;cel<3;cel++)One(GarreRa.Desktop.PetIdleLife.Mood.Settling,cel,180,"原位伏下");
        return route.All(s=>SafeStep(s,plan.Floor,plan,rest))?route:null;
    }
    /// <summary>
    /// Hammock steps mirror the cel offset within the hammock layout (86 - celX - 96). Sisal steps
    /// stand 104 px left of the target and face right for WrapRight, and otherwise stand 8 px to
    /// its right.
    /// </summary>
    private static GarreRa.Desktop.PetContinuousLife.Step LowerStep(GarreRa.Desktop.PetCompanionBinding.Plan plan,int frame)
    {bool hammock=plan.Action==GarreRa.Desktop.PetCompanionBinding.Action.Hammock;var hammockCel=hammock?GarreRa.Desktop.PetPixelHammockAction.Cels[frame]:default;bool right=hammock?hammockCel.Right^plan.HammockReverse:plan.Target.Choice.Slot==GarreRa.Desktop.PetDecorationLayout.Slot.WrapRight;float x=hammock?plan.Target.Bounds.X+(plan.HammockReverse?86-hammockCel.X-96:hammockCel.X):right?plan.Target.Bounds.X-104:plan.Target.Bounds.X+plan.Target.Bounds.W+8;var cat=GarreRa.Desktop.PetCompanionBinding.Cat(plan,frame).Select(p=>p with{X=p.X-x,Y=p.Y-plan.Floor}).ToArray();return new(x,right,hammock?hammockCel.Duration:GarreRa.Desktop.PetPixelSisalAction.Cels[frame].Duration,hammock?hammockCel.Name:GarreRa.Desktop.PetPixelSisalAction.Cels[frame].Name,cat,true,SisalFrame:hammock?-1:frame,HammockFrame:hammock?frame:-1);}
    private List<GarreRa.Desktop.PetContinuousLife.Step>? BuildLowerRoute(GarreRa.Desktop.PetCompanionBinding.Plan plan)
    {bool hammock=plan.Action==GarreRa.Desktop.PetCompanionBinding.Action.Hammock;var contact=LowerStep(plan,0);var last=LowerStep(plan,hammock?GarreRa.Desktop.PetPixelHammockAction.FrameCount-1:GarreRa.Desktop.PetPixelSisalAction.FrameCount-1);float start=Idle.X,x=start;bool right=Idle.Right;if(contact.X!=last.X||contact.Right!=last.Right||!_travelSpace.CanWalk(x,contact.X))return null;var route=new List<GarreRa.Desktop.PetContinuousLife.Step>();var rest=RestPixels(plan);
        void One(GarreRa.Desktop.PetIdleLife.Mood mood,int cel,int duration,string phase,int micro=0)=>route.Add(new(x,right,duration,phase,GarreRa.Desktop.PetIdleSprites.Local(mood,cel,micro,false),false));
        void Orient(bool desired,string phase){if(right==desired)return;for(int frame=0;frame<6;frame++)route.Add(new(x,frame<3?right:desired,90,phase,GarreRa.Desktop.PetBoxReturnTurn.Cat(desired?frame:5-frame),true));right=desired;}
        void Walk(float destination,string phase){int frame=0;while(x!=destination){x+=System.Math.Sign(destination-x)*2;One(GarreRa.Desktop.PetIdleLife.Mood.Walking,frame++%8,100,phase);}}
        One(GarreRa.Desktop.PetIdleLife.Mood.Awake,0,120,hammock?"察觉吊床":"察觉麻绳",Idle.Micro);for(int cel=0;cel<3;cel++)One(GarreRa.Desktop.PetIdleLife.Mood.Rising,cel,180,"起身");
        if(x!=contact.X){Orient(contact.X>x,"转向装饰");Walk(contact.X,hammock?"走近吊床":"走近麻绳");}Orient(contact.Right,"对准装饰");for(int cel=0;cel<3;cel++)One(GarreRa.Desktop.PetIdleLife.Mood.Settling,cel,180,"落脚观察");
        // Every action frame plays once, in index order.
        for(int frame=0;frame<(hammock?GarreRa.Desktop.PetPixelHammockAction.FrameCount:GarreRa.Desktop.PetPixelSisalAction.FrameCount);frame++)route.Add(LowerStep(plan,frame));
        x=last.X;right=last.Right;for(int cel=0;cel<3;cel++)One(GarreRa.Desktop.PetIdleLife.Mood.Rising,cel,180,"准备回位");
        if(x!=start){Orient(start>x,"转身回位");Walk(start,"");}Orient(Idle.Right,"恢复朝向");for(int cel=0;cel<3;cel++)One(GarreRa.Desktop.PetIdleLife.Mood.Settling,cel,180,"原位伏下");
        return route.All(s=>SafeStep(s,plan.Floor,plan,rest))?route:null;
    }
    /// <summary>
    /// Reverse yarn places the cel offset on the other side: -68 - celX from the target's left
    /// edge.
    /// </summary>
    private static float YarnAnchor(GarreRa.Desktop.PetCompanionBinding.Plan plan,int frame)=>plan.Target.Bounds.X+(plan.YarnReverse?-68-GarreRa.Desktop.PetPixelYarnAction.Cels[frame].X:GarreRa.Desktop.PetPixelYarnAction.Cels[frame].X);
    /// <summary>
    /// Route for mouse and yarn. Mouse docks 72 px left of the target and faces right; yarn docks
    /// at frame 0's anchor. After playing, the pet rises, backs away if it cannot turn in place,
    /// walks home, restores its facing and settles.
    /// </summary>
    private List<GarreRa.Desktop.PetContinuousLife.Step>? BuildRoute(GarreRa.Desktop.PetCompanionBinding.Plan plan)
    {
        bool yarn=plan.Action==GarreRa.Desktop.PetCompanionBinding.Action.Yarn;float start=Idle.X,dock=yarn?YarnAnchor(plan,0):Target!.Bounds.X-72;bool right=!yarn||!plan.YarnReverse;
        var restPixels=RestPixels(plan);
        if(!_travelSpace.CanWalk(start,dock))return null;var route=new List<GarreRa.Desktop.PetContinuousLife.Step>();
        float x=start;bool faceRight=Idle.Right;
        // dockContact marks steps that may touch the yarn target at the dock (see SafeStep).
        void One(GarreRa.Desktop.PetIdleLife.Mood mood,int cel,int duration,string phase,int micro=0,bool dockContact=false)=>route.Add(new(x,faceRight,duration,phase,GarreRa.Desktop.PetIdleSprites.Local(mood,cel,micro,false),false,AllowYarnDockContact:dockContact));
        void Rise(string phase,bool dockContact=false){for(int c=0;c<3;c++)One(GarreRa.Desktop.PetIdleLife.Mood.Rising,c,180,phase,0,dockContact);}
        void Settle(string phase,bool dockContact=false){for(int c=0;c<3;c++)One(GarreRa.Desktop.PetIdleLife.Mood.Settling,c,180,phase,0,dockContact);}
        void Orient(bool desired,string phase){if(faceRight==desired)return;for(int frame=0;frame<6;frame++)route.Add(new(x,frame<3?faceRight:desired,90,phase,GarreRa.Desktop.PetBoxReturnTurn.Cat(desired?frame:5-frame),true));faceRight=desired;}
        // Checks all six turn cels at the current x before committing to a turn.
        bool CanTurn(bool desired){if(faceRight==desired)return true;for(int frame=0;frame<6;frame++)if(!SafeStep(new(x,frame<3?faceRight:desired,90,"检查转向",GarreRa.Desktop.PetBoxReturnTurn.Cat(desired?frame:5-frame),true),_space.Floor,plan,restPixels))return false;return true;}
        void Walk(float destination,string phase){int frame=0;while(x!=destination){x+=System.Math.Sign(destination-x)*2;One(GarreRa.Desktop.PetIdleLife.Mood.Walking,frame%8,100,phase);frame++;}}
        One(GarreRa.Desktop.PetIdleLife.Mood.Awake,0,120,"察觉",Idle.Micro);Rise("");if(x!=dock){Orient(dock>x,"转向玩具");Walk(dock,"");}Orient(right,"");Settle("伏下观察",yarn);
        if(yarn)
        {
            foreach(var (frame,hold) in GarreRa.Desktop.PetPixelYarnAction.Sequence)
            {
                x=YarnAnchor(plan,frame);faceRight=GarreRa.Desktop.PetPixelYarnAction.Cels[frame].Right^plan.YarnReverse;
                var cat=GarreRa.Desktop.PetCompanionBinding.Cat(plan,frame).Select(p=>p with{X=p.X-x,Y=p.Y-plan.Floor}).ToArray();route.Add(new(x,faceRight,hold,"追玩毛线球",cat,true,YarnFrame:frame));
            }
            foreach(var (frame,hold) in GarreRa.Desktop.PetPostPlaySprites.NormalSequence)
            {
                var cat=GarreRa.Desktop.PetCompanionBinding.PostPlayCat(plan,frame).Select(p=>p with{X=p.X-x,Y=p.Y-plan.Floor}).ToArray();route.Add(new(x,faceRight,hold,"整理爪子",cat,true,GroomFrame:frame,AllowYarnDockContact:true));
            }
        }
        else for(int frame=0;frame<13;frame++)route.Add(new(x,true,GarreRa.Desktop.PetPixelAction.Cels[frame].Duration,"嗅闻布老鼠",MouseSources.Value[frame],false,frame));
        Rise("",yarn);
        if(x!=start){
            bool outward=start>x;int retreat=0;
            // If turning toward home would collide, the pet backs away 2 px at a time with the
            // walking cycle reversed (cel 0, 7, 6, ...). After 12 steps, or on reaching home, the
            // route fails.
            while(!CanTurn(outward))
            {
                if(retreat>=24||x==start)return null;
                x+=System.Math.Sign(start-x)*2;route.Add(new(x,faceRight,100,"退离玩具",GarreRa.Desktop.PetIdleSprites.Local(GarreRa.Desktop.PetIdleLife.Mood.Walking,(8-retreat/2%8)%8,0,false),false));retreat+=2;
            }
            Orient(outward,"");Walk(start,"");
        }
        Orient(Idle.Right,"恢复朝向");
        Settle("原位伏下");return route.All(s=>SafeStep(s,_space.Floor,plan,restPixels))?route:null;
    }
    /// <summary>
    /// Floor-relative steps add patch coordinates directly to x and the floor. Other steps mirror
    /// inside the 96 px width when facing right and are placed in a 64 px box above the floor.
    /// Example: a patch at X 10, width 4, facing right lands at step.X + 82.
    /// </summary>
    private static IReadOnlyList<GarreRa.Desktop.PetShellGeometry.Patch> World(GarreRa.Desktop.PetContinuousLife.Step step,float floor)=>step.Source.Select(p=>p with{X=step.X+(step.FloorRelative?p.X:step.Right?96-p.X-p.Width:p.X),Y=floor+(step.FloorRelative?0:-64)+p.Y}).ToArray();
    /// <summary>
    /// A step is safe when it stands on the floor within the support's 4 px margins and stays on
    /// screen. It and its accessory pixels must also avoid content, modules other than the plan's
    /// (and the upper seam module), and every other drawn decoration. Mounted and bridge steps use
    /// SafeMountedStep instead.
    /// </summary>
    private bool SafeStep(GarreRa.Desktop.PetContinuousLife.Step step,float floor,GarreRa.Desktop.PetCompanionBinding.Plan plan,IReadOnlyList<GarreRa.Desktop.PetShellGeometry.Patch>? restPixels)
    {
        if(step.MountedFrame>=0||step.MountedBridge)return SafeMountedStep(step,floor,plan,restPixels);
        // Travel steps must sit on a walkable place.
        if(step.Stage==RouteStage.Travel&&!_travelSpace.Places.Contains(step.X))return false;
        var world=World(step,floor);
        bool intentionalPounce=step.YarnFrame>=0&&GarreRa.Desktop.PetPixelYarnAction.Cels[step.YarnFrame].Pose==GarreRa.Desktop.PetPixelYarnAction.Pose.Pounce;
        // Except for box and hammock frames, a step must have pixels, must touch the floor (yarn
        // pounces are exempt), and no pixel may go below the floor.
        if(step.BoxFrame<0&&step.HammockFrame<0&&(world.Count==0||(!intentionalPounce&&!world.Any(p=>p.Y+p.Height==floor))||world.Any(p=>p.Y+p.Height>floor)))return false;
        var supportModules=GarreRa.Desktop.PetConnectedBeam.Resolve(SupportModule,_modules,UpperBeam);
        // Travel may span the whole connected beam; action steps are limited to the plan's module.
        float supportLeft=step.Stage!=RouteStage.Travel?plan.Module.X:supportModules.Min(m=>m.X),supportRight=step.Stage!=RouteStage.Travel?plan.Module.X+plan.Module.Width:supportModules.Max(m=>m.X+m.Width);
        if(world.Where(p=>p.Y+p.Height==floor).Any(p=>p.X<supportLeft+4||p.X+p.Width>supportRight-4))return false;
        // On the upper beam, the module above the plan module's seam may overlap, since the pet
        // stands where the two meet.
        var seam=GarreRa.Desktop.PetShellGeometry.Seams(_modules).FirstOrDefault(s=>UpperBeam&&s.Lower.Key==plan.Module.Key);
        // Grooming has no accessory frame of its own, so it is checked against the final yarn
        // frame's accessory. Box and hammock include their foreground layer.
        var accessory=step.MouseFrame>=0?GarreRa.Desktop.PetCompanionBinding.Accessory(plan,step.MouseFrame):step.YarnFrame>=0?GarreRa.Desktop.PetCompanionBinding.Accessory(plan,step.YarnFrame):step.GroomFrame>=0?GarreRa.Desktop.PetCompanionBinding.Accessory(plan,GarreRa.Desktop.PetPixelYarnAction.FrameCount-1):step.BoxFrame>=0?GarreRa.Desktop.PetCompanionBinding.Accessory(plan,step.BoxFrame).Concat(GarreRa.Desktop.PetCompanionBinding.Foreground(plan,step.BoxFrame)).ToArray():step.HammockFrame>=0?GarreRa.Desktop.PetCompanionBinding.Accessory(plan,step.HammockFrame).Concat(GarreRa.Desktop.PetCompanionBinding.Foreground(plan,step.HammockFrame)).ToArray():null;
        foreach(var p in world.Concat(accessory??[]))
        {var box=new GarreRa.Desktop.PetDecorationLayout.Box(p.X,p.Y,p.Width,p.Height);
            if(!_screen.Contains(box)||_content.Any(box.Intersects)||_modules.Any(m=>m.Key!=plan.Module.Key&&m.Key!=seam.Upper.Key&&box.Intersects(new(m.X,m.Y,m.Width,m.Height))))return false;
            foreach(var d in _decorations.Where(d=>d.Pixels.Count>0))
            {
                if(d==Target)
                {
                    // The target itself may be touched during action steps, and by yarn
                    // dock-contact steps exactly at the yarn dock with its facing. Otherwise only
                    // its resting pixels, not its bounds, count as a collision.
                    if(step.Stage==RouteStage.Action||(step.AllowYarnDockContact&&plan.Action==GarreRa.Desktop.PetCompanionBinding.Action.Yarn&&step.X==YarnAnchor(plan,0)&&step.Right==!plan.YarnReverse))continue;
                    if(!(restPixels ?? []).Any(t=>box.Intersects(new(t.X,t.Y,t.Width,t.Height))))continue;
                    return false;
                }
                if(box.Intersects(d.Bounds))return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Advances the pet to now. Each stage that is active returns early, so only one of transfer,
    /// support recovery, transfer preparation, route, or idle model advances per call. shortWait
    /// makes the routine countdown run 12 times faster.
    /// </summary>
    internal void Tick(long now, bool shortWait = false)
    {
        // Routine time advances by at most 250 ms per call.
        Clock(now);long elapsed=System.Math.Clamp(_clock-_routineClock,0,250);_routineClock=_clock;
        if(TickPlaneTransfer())return;
        if(RecoverSupport())return;
        if(TickPlanePreparation())return;
        // The routine countdown runs only while the pet is free to start something.
        if(_autonomous&&!_paused&&!_reduced&&!Busy&&Idle.State!=GarreRa.Desktop.PetIdleLife.Mood.Hidden)_routineRemaining-=elapsed*(shortWait?12:1);
        if(Busy)
        {
            // Route time is measured from _lastRouteTick, which is reset whenever routes start,
            // pause or resume, so paused time is not replayed.
            double delta=System.Math.Max(0,_clock-_lastRouteTick);
            _lastRouteTick=_clock;
            if(_paused)return;
            var response=_contextResponse;
            if(response!=null)
            {
                _responseElapsed+=delta;
                delta=0;
                // A response uses up time first. When it finishes, its leftover time carries into
                // the route. Example: holds 100, 200, 220 with 550 ms elapsed end the response and
                // pass 30 ms to the route step.
                while(_contextResponse!=null&&_responseElapsed>=response[_responseStep].Duration){_responseElapsed-=response[_responseStep].Duration;_responseStep++;Changed();if(_responseStep>=response.Count){delta=_responseElapsed;_contextResponse=null;_responseStep=0;_responseElapsed=0;Status="已回应：继续刚才的动作，不重启";Changed();}}
            }
            _stepElapsed+=delta;
            // At each step boundary, a pending walking look may take over, carrying the leftover
            // time into the response. At the end of the route the target is reselected, keeping
            // the current plan variant when it is the same target, and the idle model resumes at
            // home with a fresh routine wait.
            while(Busy&&_stepElapsed>=_route![_step].Duration){_stepElapsed-=_route[_step].Duration;_step++;Changed();if(_step<_route.Count){if(_pendingAttentionUntil>0&&TryWalkingAttention()){_responseElapsed=_stepElapsed;_stepElapsed=0;return;}continue;}_route=null;_step=0;_stepElapsed=0;var preservedTarget=Target;var preservedPlan=_plan;SelectSupportTarget();if(Target!=null&&Target==preservedTarget)_plan=preservedPlan;_space=ResolveSpace();Idle.ResumeAt(_space,_homeX,_homeRight,_reduced,_clock);Idle.Paused=_paused;Status="已回原位：继续待机，等待新事件";_pendingAttentionUntil=0;ScheduleRoutine();}
            return;
        }
        // The idle model is ticked only when no route runs, and VisualVersion moves only if a
        // visible idle property changed.
        var before=(Idle.State,Idle.X,Idle.Right,Idle.Cel,Idle.Micro,Idle.StandingAlert);Idle.Paused=_paused;Idle.Tick(_clock,shortWait);var after=(Idle.State,Idle.X,Idle.Right,Idle.Cel,Idle.Micro,Idle.StandingAlert);if(before!=after)Changed();
        // Autonomous routines are considered only after the idle tick, while the pet is awake and
        // unpaused.
        if(!_paused&&!_reduced&&Idle.State!=GarreRa.Desktop.PetIdleLife.Mood.Hidden)TryRoutine();
    }
    /// <summary>
    /// Ticks to now before toggling, so time up to the pause is counted. Route, transfer and
    /// routine clocks are then reset to now, so the paused interval is never played. A pending
    /// preparation and any attention windows are dropped.
    /// </summary>
    internal void SetPaused(bool paused,long now){if(paused&&PreparingTransfer)CancelPlanePreparation();Tick(now);if(_paused==paused)return;_paused=paused;Idle.Paused=paused||Busy||Transferring;_lastRouteTick=_clock;_lastPlaneTick=_clock;_planeAttentionUntil=0;CancelPlanePreparation();_pendingAttentionUntil=0;_routineClock=_clock;Status=paused?"已暂停：事件不积压":"继续当前动作";Changed();}
    /// <summary>
    /// Ignored while moving, paused or reduced.
    /// </summary>
    internal void BeginSleepReview(){if(Busy||Transferring||_paused||_reduced)return;Idle.BeginSleepReview();Status=Idle.LastEvent;Changed();}
    /// <summary>
    /// Route and transfer pixels are cached until Changed; idle pixels are rebuilt on every read.
    /// </summary>
    internal IReadOnlyList<GarreRa.Desktop.PetShellGeometry.Patch> Cat()=>Transferring?_cat??=PlanePixels():!Busy?GarreRa.Desktop.PetIdleSprites.World(Idle):_cat??=World(CurrentStep,_routeFloor);
    /// <summary>
    /// Order: the active action frame, grooming (final yarn accessory), then resting accessories
    /// for box, hammock and yarn, and finally the target's own pixels.
    /// </summary>
    internal IReadOnlyList<GarreRa.Desktop.PetShellGeometry.Patch> Accessory()
    {
        if(ActionFrame is int frame)return GarreRa.Desktop.PetCompanionBinding.Accessory(_plan!,frame);
        if(PostPlayFrame.HasValue)return GarreRa.Desktop.PetCompanionBinding.Accessory(_plan!,GarreRa.Desktop.PetPixelYarnAction.FrameCount-1);
        if(_plan is {Action: GarreRa.Desktop.PetCompanionBinding.Action.Box})return GarreRa.Desktop.PetCompanionBinding.Accessory(_plan,0);
        if(_plan is {Action: GarreRa.Desktop.PetCompanionBinding.Action.Hammock})return GarreRa.Desktop.PetCompanionBinding.Accessory(_plan,0);
        if(_plan is {Action: GarreRa.Desktop.PetCompanionBinding.Action.Yarn})return RestPixels(_plan);
        return Target?.Pixels ?? [];
    }
    /// <summary>
    /// Only box and hammock draw a foreground layer, using the active frame or frame 0 when
    /// resting.
    /// </summary>
    internal IReadOnlyList<GarreRa.Desktop.PetShellGeometry.Patch> Foreground()=>_plan is{Action:GarreRa.Desktop.PetCompanionBinding.Action.Box,Visible:true}?GarreRa.Desktop.PetCompanionBinding.Foreground(_plan,ActiveBoxFrame??0):_plan is{Action:GarreRa.Desktop.PetCompanionBinding.Action.Hammock,Visible:true}?GarreRa.Desktop.PetCompanionBinding.Foreground(_plan,ActiveHammockFrame??0):[];
    /// <summary>
    /// The Top slot always uses the upper beam. Left and Right use it only when a decoration in
    /// that module and slot is mounted on the upper beam; every other case uses the lower beam.
    /// </summary>
    private static bool UsesUpperBeam(string module,GarreRa.Desktop.PetDecorationLayout.Slot slot,IReadOnlyList<GarreRa.Desktop.PetDecorationLayout.Resolved> decorations)
        =>slot==GarreRa.Desktop.PetDecorationLayout.Slot.Top||slot is GarreRa.Desktop.PetDecorationLayout.Slot.Left or GarreRa.Desktop.PetDecorationLayout.Slot.Right
        &&decorations.Any(d=>d.Choice.Module==module&&d.Choice.Slot==slot&&d.Choice.Mount==GarreRa.Desktop.PetDecorationLayout.Mount.Upper);
    private bool UpperBeam => _supportLease?.Upper ?? UsesUpperBeam(_module,_slot,_decorations);
    private string SupportModule => _supportLease?.Module ?? _module;
    /// <summary>
    /// Relies on Upper..Bell being a contiguous enum range, which covers Upper, Lower and Bell.
    /// </summary>
    private static bool MountedAction(GarreRa.Desktop.PetCompanionBinding.Plan plan)=>plan.Action is>= GarreRa.Desktop.PetCompanionBinding.Action.Upper and<=GarreRa.Desktop.PetCompanionBinding.Action.Bell;
    /// <summary>
    /// Mounted decorations match by mount level; others match when their Top slot agrees with the
    /// beam level.
    /// </summary>
    private static bool CandidateOnBeam(GarreRa.Desktop.PetDecorationLayout.Resolved decoration,bool upper)=>decoration.Choice.Mount is GarreRa.Desktop.PetDecorationLayout.Mount.Upper or GarreRa.Desktop.PetDecorationLayout.Mount.Lower
        ?decoration.Choice.Mount==(upper?GarreRa.Desktop.PetDecorationLayout.Mount.Upper:GarreRa.Desktop.PetDecorationLayout.Mount.Lower):decoration.Choice.Slot==GarreRa.Desktop.PetDecorationLayout.Slot.Top==upper;
    /// <summary>
    /// Dock x for mounted contact, overhanging the module edge by 36 px on the upper beam and 28 px
    /// on the lower. Example: module X 100, width 200, facing right, upper gives 100 + 200 + 36 -
    /// 96 = 240.
    /// </summary>
    private static float MountedDock(GarreRa.Desktop.PetCompanionBinding.Plan plan)=>plan.Right?plan.Module.X+plan.Module.Width+(plan.Upper?36:28)-96:plan.Module.X-(plan.Upper?36:28);
    /// <summary>
    /// Drives a PetPixelPlayback from time 0 one millisecond at a time and compresses it into
    /// (frame, duration) runs, so the route can replay the same timing as fixed steps. A run closes
    /// when the frame changes or the playback ends.
    /// </summary>
    private static IReadOnlyList<(int Frame,int Duration)> MountedSequence(bool feather)
    {
        var playback=new GarreRa.Desktop.PetPixelPlayback();playback.ConfigureFeatherFollowup(feather);playback.Event(0,false);
        List<(int,int)> result=[];int frame=playback.Frame;int start=0;
        for(int elapsed=1;elapsed<=playback.Duration;elapsed++)
        {playback.Tick(elapsed);if(playback.Frame!=frame||elapsed>=playback.Duration){result.Add((frame,elapsed-start));frame=playback.Frame;start=elapsed;}}
        return result;
    }
    /// <summary>
    /// Each sequence is computed once and shared.
    /// </summary>
    private static readonly System.Lazy<IReadOnlyList<(int Frame,int Duration)>> FeatherMountedSequence=new(()=>MountedSequence(true));
    private static readonly System.Lazy<IReadOnlyList<(int Frame,int Duration)>> BellMountedSequence=new(()=>MountedSequence(false));
    /// <summary>
    /// Walks to the resting place nearest the mounted dock, then takes small bridge steps to the
    /// edge, optionally crouching through a tuck on the upper beam, plays the feather or bell
    /// sequence from the dock, and retraces the path home. NaN marks "no resting place", and the
    /// route is then rejected.
    /// </summary>
    private List<GarreRa.Desktop.PetContinuousLife.Step>? BuildMountedRoute(GarreRa.Desktop.PetCompanionBinding.Plan plan)
    {
        float start=Idle.X; bool startRight=Idle.Right;float dock=MountedDock(plan);float target=_space.Places.OrderBy(v=>System.Math.Abs(v-dock)).FirstOrDefault(float.NaN);
        if(!float.IsFinite(target)||!_travelSpace.CanWalk(start,target))return null;
        // On the upper beam the pet stops 4 px short of the dock before tucking; on the lower beam
        // it walks straight to the dock.
        float beyond=plan.Upper?dock+(plan.Right?-4:4):dock;
        float x=start; bool right=startRight;
        var route=new List<GarreRa.Desktop.PetContinuousLife.Step>();
        void One(GarreRa.Desktop.PetIdleLife.Mood mood,int cel,int duration,string phase)=>route.Add(new(x,right,duration,phase,GarreRa.Desktop.PetIdleSprites.Local(mood,cel,0,false)));
        // Bridge poses are given the distance the 96 px footprint reaches past the module's 4 px
        // inner margin, so the planted paws can stay on the module.
        void Bridge(GarreRa.Desktop.PetIdleLife.Mood mood,int cel,int duration,string phase)=>route.Add(new(x,right,duration,phase,GarreRa.Desktop.PetMountedBridgeSprites.Planted(mood,cel,plan.Right?x+96-(plan.Module.X+plan.Module.Width-4):plan.Module.X+4-x),MountedBridge:true));
        void Orient(bool desired,string phase){if(right==desired)return;for(int frame=0;frame<6;frame++)route.Add(new(x,frame<3?right:desired,90,phase,GarreRa.Desktop.PetBoxReturnTurn.Cat(desired?frame:5-frame),true));right=desired;}
        // Caps each stride at the remaining distance, so odd distances still end exactly on the
        // destination.
        void Walk(float destination,string phase){int frame=0;while(x!=destination){x+=System.Math.Sign(destination-x)*System.Math.Min(2,System.Math.Abs(destination-x));One(GarreRa.Desktop.PetIdleLife.Mood.Walking,frame++%8,100,phase);}}
        // Backwards mode plays the walking cycle in reverse while moving, for stepping back off
        // the edge.
        void BridgeWalk(float destination,string phase,bool backwards=false){int frame=0;while(x!=destination){x+=System.Math.Sign(destination-x)*System.Math.Min(2,System.Math.Abs(destination-x));Bridge(GarreRa.Desktop.PetIdleLife.Mood.Walking,backwards?(8-frame++%8)%8:frame++%8,100,phase);}}
        // Action cels are rebased onto the dock and floor and tagged with MountedFrame, which
        // SafeStep sends to SafeMountedStep.
        void OriginalPlant(int frame,int duration,string phase)
        {var cat=GarreRa.Desktop.PetCompanionBinding.Cat(plan,frame).Select(p=>p with{X=p.X-dock,Y=p.Y-plan.Floor}).ToArray();
            route.Add(new(dock,plan.Right,duration,phase,cat,true,MountedFrame:frame));}
        void Tuck(int phase,int duration,string label)=>route.Add(new(x,right,duration,label,GarreRa.Desktop.PetMountedBridgeSprites.TuckedUpper(phase),MountedBridge:true,MountedProne:true));
        One(GarreRa.Desktop.PetIdleLife.Mood.Awake,0,180,"看看边上的挂件");for(int c=0;c<3;c++)One(GarreRa.Desktop.PetIdleLife.Mood.Rising,c,180,"起身");
        if(x!=target){Orient(target>x,"朝挂件走去");Walk(target,"");}Orient(plan.Right,"面向挂件");BridgeWalk(beyond,"边缘小步落脚");
        if(plan.Upper)
        {
            // Upper-beam contact is a leap: lower the body, look down, then reach.
            Bridge(GarreRa.Desktop.PetIdleLife.Mood.Settling,0,180,"先落稳");
            Bridge(GarreRa.Desktop.PetIdleLife.Mood.Settling,1,180,"压低肩部");
            Tuck(0,160,"低身看向挂件");x+=plan.Right?2:-2;Tuck(1,140,"小步前探");
            x=dock;
            OriginalPlant(0,200,"在边缘伏稳");
        }
        else OriginalPlant(0,240,"四爪落稳后观察");
        bool bell=plan.Action==GarreRa.Desktop.PetCompanionBinding.Action.Bell;
        // Bell and feather use different sequences and phase labels, each timed by
        // MountedSequence.
        foreach(var (frame,duration) in (bell?BellMountedSequence:FeatherMountedSequence).Value)OriginalPlant(frame,duration,bell?"轻碰铃铛，听听余摆":"拨羽毛，再快速扒拉两下");
        x=dock;right=plan.Right;
        // Reverses the approach on the upper beam: tucks back toward the module, steps 2 px
        // inward, returns to the beyond point and rises before the backward bridge walk.
        if(plan.Upper)
        {
            Tuck(0,220,"把前爪收回木沿");
            x+=plan.Right?-2:2;Tuck(1,150,"向木沿侧耳");
            x=beyond;Tuck(0,160,"回到有余地的落脚处");
            for(int c=0;c<3;c++)Bridge(GarreRa.Desktop.PetIdleLife.Mood.Rising,c,180,"准备退离边缘");
        }else Bridge(GarreRa.Desktop.PetIdleLife.Mood.Rising,2,180,"放稳爪子，准备回位");
        BridgeWalk(target,"退离探身位置",true);
        if(x!=start){Orient(start>x,"转身回木沿");Walk(start,"");}Orient(startRight,"");for(int c=0;c<3;c++)One(GarreRa.Desktop.PetIdleLife.Mood.Settling,c,180,"原处安静伏下");
        // Fails as a whole if any step fails its safety check.
        var rest=RestPixels(plan);return route.All(s=>SafeStep(s,plan.Floor,plan,rest))?route:null;
    }
    /// <summary>
    /// Mounted steps must stay within 2 px of the dock-to-edge span and keep at least 8 px of paw
    /// width within 2 px of the floor inside the module's 4 px margins. Bridge steps without an
    /// action frame may not go below the floor (prone poses get 2 px); other rules depend on
    /// whether the step has an action frame.
    /// </summary>
    private bool SafeMountedStep(GarreRa.Desktop.PetContinuousLife.Step step,float floor,GarreRa.Desktop.PetCompanionBinding.Plan plan,IReadOnlyList<GarreRa.Desktop.PetShellGeometry.Patch>? rest)
    {
        if(!MountedAction(plan)||!plan.Visible)return false;
        float dock=MountedDock(plan);float beyond=plan.Right?plan.Module.X+plan.Module.Width-102:plan.Module.X+6;
        if(step.X<System.Math.Min(dock,beyond)-2||step.X>System.Math.Max(dock,beyond)+2)return false;
        var world=World(step,floor);
        if(world.Count==0)return false;
        if(world.Where(p=>p.Y+p.Height>=floor-2&&p.Y+p.Height<=floor&&p.X>=plan.Module.X+4&&p.X+p.Width<=plan.Module.X+plan.Module.Width-4).Sum(p=>p.Width)<8)return false;
        bool bridged=step.MountedFrame>=0;if(!bridged&&world.Any(p=>p.Y+p.Height>floor+(step.MountedProne?2:0)))return false;
        // Standing bridge steps also keep every floor-touching patch inside the module margins;
        // prone tucks are exempt.
        if(!step.MountedProne&&!bridged&&world.Where(p=>p.Y+p.Height==floor).Any(p=>p.X<plan.Module.X+4||p.X+p.Width>plan.Module.X+plan.Module.Width-4))return false;
        // Mounted poses deliberately change paw offset and body height; keep the
        // full composed pixel mass inside its owned beam lane and away from excluded
        // props so the leap cannot visually continue into an unrelated decoration.
        var gesture=bridged?GarreRa.Desktop.PetCompanionBinding.Accessory(plan,step.MountedFrame):rest ?? [];
        var seam=GarreRa.Desktop.PetShellGeometry.Seams(_modules).FirstOrDefault(s=>UpperBeam&&s.Lower.Key==plan.Module.Key);
        foreach(var p in world.Concat(gesture))
        {var box=new GarreRa.Desktop.PetDecorationLayout.Box(p.X,p.Y,p.Width,p.Height);
            if(!_screen.Contains(box)||_content.Any(box.Intersects))return false;
            foreach(var m in _modules.Where(m=>m.Key!=plan.Module.Key))
            {
                var bounds=new GarreRa.Desktop.PetDecorationLayout.Box(m.X,m.Y,m.Width,m.Height);
                // The upper seam module may be overlapped only by patches lying between 64 px
                // above the floor and 2 px past that module's bottom edge.
                if(box.Intersects(bounds)&&!(m.Key==seam.Upper.Key&&box.Y>=floor-64&&box.Y+box.H<=bounds.Y+bounds.H+2))return false;
            }
            foreach(var d in _decorations.Where(d=>d.Pixels.Count>0))
            {if(d==Target){if(bridged||!world.Contains(p)||!(rest ?? []).Any(t=>box.Intersects(new(t.X,t.Y,t.Width,t.Height))))continue;return false;}if(box.Intersects(d.Bounds))return false;}
        }
        return true;
    }
    /// <summary>
    /// One timed pose of a route. Frame fields of -1 mean "not this action"; FloorRelative selects
    /// how World places Source.
    /// </summary>
    private sealed record Step(float X,bool Right,int Duration,string Phase,IReadOnlyList<GarreRa.Desktop.PetShellGeometry.Patch> Source,bool FloorRelative=false,int MouseFrame=-1,int YarnFrame=-1,int GroomFrame=-1,bool AllowYarnDockContact=false,int BoxFrame=-1,int SisalFrame=-1,int HammockFrame=-1,int MountedFrame=-1,bool MountedBridge=false,bool MountedProne=false)
    {
        /// <summary>
        /// Grooming takes precedence; a step with no action frame at all is Travel.
        /// </summary>
        internal RouteStage Stage => GroomFrame>=0 ? RouteStage.Groom : MouseFrame<0&&YarnFrame<0&&BoxFrame<0&&SisalFrame<0&&HammockFrame<0&&MountedFrame<0 ? RouteStage.Travel : RouteStage.Action;
    }
    /// <summary>
    /// Offsets are relative to the owner module's top-left, so they stay meaningful when the module
    /// moves.
    /// </summary>
    private readonly record struct SupportOrigin(string Key,bool Upper,float LocalX,float FloorOffset,bool Right,bool Grounded);
    /// <summary>
    /// State of a transfer being prepared across ticks: a background task enumerating candidate
    /// plans on a snapshot instance, a cancellation source, the accepted choices, the proof
    /// currently running, an optional background weights task, and a predicate that reports whether
    /// the live state still matches the snapshot.
    /// </summary>
    private sealed class PlanePreparation
    {
        internal readonly System.Threading.Tasks.Task<IReadOnlyList<GarreRa.Desktop.PetSupportTransfer.Plan>> Geometry;
        internal readonly System.Threading.CancellationTokenSource Stop;
        internal readonly PetContinuousLife Snapshot;
        internal IEnumerator<GarreRa.Desktop.PetSupportTransfer.Plan>? Candidates;
        internal System.Threading.Tasks.Task<int[]>? Weights;
        internal readonly System.Func<bool> Current;
        internal readonly bool FallbackToToys;
        internal readonly List<GarreRa.Desktop.PetSupportTransfer.Plan> Choices=[];
        internal GarreRa.Desktop.PetSupportTransfer.Plan? Candidate;
        internal GarreRa.Desktop.PetSupportTransfer.Proof? Proof;
        /// <summary>
        /// Lets preparation advance at most one stage per distinct clock value.
        /// </summary>
        internal long LastAdvanceClock;
        public PlanePreparation(System.Threading.Tasks.Task<IReadOnlyList<GarreRa.Desktop.PetSupportTransfer.Plan>> geometry,System.Threading.CancellationTokenSource stop,PetContinuousLife snapshot,System.Func<bool> current,bool fallbackToToys)
        {Geometry=geometry;Stop=stop;Snapshot=snapshot;Current=current;FallbackToToys=fallbackToToys;}
    }
    internal bool PreparingTransfer => _planePreparation != null;
    internal bool Transferring => _planePlan != null;
    internal int PlaneStarts { get; private set; }
    internal int PlaneVisits { get; private set; }
    internal int RailStarts { get; private set; }
    internal int RailVisits { get; private set; }
    internal int ScreenEdgeStarts { get; private set; }
    internal int ScreenEdgeVisits { get; private set; }
    internal bool ScreenEdgeTransferring => _planePlan?.ScreenEdge == true;
    internal bool RailTransferring => _planePlan?.OuterRail == true;
    /// <summary>
    /// True only during a transfer whose current step is in ground contact.
    /// </summary>
    private bool TransferGrounded => Transferring && _planePlan!.Steps[_planeStep].Contact==GarreRa.Desktop.PetRailTransfer.Contact.Ground;
    internal int PlaneStep => _planeStep; internal bool PlaneResponding => _planeResponseRemaining>0;
    /// <summary>
    /// A running look response replaces the current cel until its 220 ms end.
    /// </summary>
    private GarreRa.Desktop.PetPlaneTransfer.Cel PlaneCel => PlaneResponding?_planeResponse!:_planePlan!.Cels[_planeStep];
    /// <summary>
    /// With a lease, the target slot follows the leased beam level (Top for upper, Bottom for
    /// lower) instead of the configured slot.
    /// </summary>
    private void SelectSupportTarget()
    {
        var slot=_supportLease is {} lease?(lease.Upper?GarreRa.Desktop.PetDecorationLayout.Slot.Top:GarreRa.Desktop.PetDecorationLayout.Slot.Bottom):_slot;
        Target=_decorations.FirstOrDefault(d=>d.Choice.Module==SupportModule&&d.Choice.Slot==slot&&d.Choice.Kind is >= GarreRa.Desktop.PetDecorationLayout.Kind.Mouse and <= GarreRa.Desktop.PetDecorationLayout.Kind.Hammock);
        _plan=GarreRa.Desktop.PetCompanionBinding.Resolve(SupportModule,slot,_modules,_decorations,_screen,_content);
    }
    /// <summary>
    /// Clears the transfer along with any pending preparation.
    /// </summary>
    private void CancelPlaneTransfer(){_planePlan=null;_planeStep=0;_planeElapsed=0;_planeResponse=null;_planeResponseRemaining=0;_planeAttentionUntil=0;_lastPlaneTick=_clock;CancelPlanePreparation();}
    private void CancelPlanePreparation()
    {
        // Cancels and disposes the background work and the candidate enumerator. The idle model is
        // paused only if something else still owns the pet.
        if(_planePreparation is not null){_planePreparation.Stop.Cancel();_planePreparation.Stop.Dispose();_planePreparation.Candidates?.Dispose();}
        _planePreparation=null;Idle.Paused=_paused||Busy||Transferring;
    }
    /// <summary>
    /// Transfers are limited to one per 300000 ms, and start only from a rail-capable source whose
    /// standing floor matches the pet's. Candidate enumeration reads instance fields, so it runs on
    /// a non-autonomous snapshot carrying the current layout. Because Configure replaces the
    /// arrays, the Current predicate can detect any change by comparing references, together with
    /// position, presence and activity.
    /// </summary>
    private bool TryBeginPlaneTransfer(bool fallbackToToys=false)
    {
        if(_clock-_lastPlaneAt<300000)return false;
        var source=_modules.FirstOrDefault(m=>m.Key==SupportOwner);
        if(!GarreRa.Desktop.PetConnectedBeam.SupportsRail(source)||Idle.Space.Floor!=GarreRa.Desktop.PetShellGeometry.StandingFloor(source,_modules,UpperBeam))return false;
        int epoch=_supportEpoch;
        var modules=_modules;
        var props=_decorations;
        var content=_content;
        var screen=_screen;
        var lease=_supportLease;
        float x=Idle.X;
        float floor=Idle.Space.Floor;
        bool right=Idle.Right;
        long presence=_lastPresenceAt;
        var snapshot=new PetContinuousLife(false,419)
        {_module=_module,_slot=_slot,_supportLease=lease,_supportEpoch=epoch,_modules=modules,_decorations=props,_screen=screen,_content=content,_space=_space,
            _clock=_clock,_lastRoutineKind=_lastRoutineKind,_lastRoutineAt=_lastRoutineAt};
        snapshot.Idle.RebindAt(Idle.Space,x,right,false,_clock,false);
        var cancellation=new System.Threading.CancellationTokenSource();var token=cancellation.Token;
        // Enumeration checks the token between candidates, so a cancelled preparation stops at the
        // next candidate.
        var geometry=System.Threading.Tasks.Task.Run(()=>{List<GarreRa.Desktop.PetSupportTransfer.Plan> choices=[];
            foreach(var choice in snapshot.PlaneCandidates(source)){token.ThrowIfCancellationRequested();choices.Add(choice);}token.ThrowIfCancellationRequested();return (IReadOnlyList<GarreRa.Desktop.PetSupportTransfer.Plan>)choices;},token);
        // Preparation aborts if the layout, lease, position, facing, floor or last presence time
        // change, or the pet is paused, reduced, moving, hidden or not awake.
        _planePreparation=new(geometry,cancellation,snapshot,()=>epoch==_supportEpoch&&modules==_modules&&props==_decorations&&content==_content&&screen==_screen&&lease==_supportLease&&x==Idle.X&&floor==Idle.Space.Floor&&right==Idle.Right&&presence==_lastPresenceAt&&!_paused&&!_reduced&&!Busy&&!Transferring&&!AwaitingSupport&&Idle.State==GarreRa.Desktop.PetIdleLife.Mood.Awake,fallbackToToys);
        // The idle model is paused, so the pet holds still while the choice is made.
        _planePreparation.LastAdvanceClock=_clock;Idle.Paused=true;Status="安静看看，准备换个落脚处";return true;
    }
    /// <summary>
    /// Advances one stage per tick: waits for the candidate task, proves each candidate in order
    /// with bounded work per tick, collects the accepted ones, computes destination weights on
    /// another task, then either starts a weighted choice or gives up. Returns false only when the
    /// predicate or a cancelled proof ends preparation, so the rest of Tick runs.
    /// </summary>
    private bool TickPlanePreparation()
    {
        var preparation=_planePreparation;if(preparation is null)return false;
        if(!preparation.Current())
        {
            CancelPlanePreparation();
            return false;
        }
        // The idle model still ticks while paused, so its time stays current.
        Idle.Paused=true;Idle.Tick(_clock,false);
        // Stages do not advance inside an Observe tick or twice at the same clock.
        if(_observing||_clock<=preparation.LastAdvanceClock)return true;preparation.LastAdvanceClock=_clock;
        if(preparation.Candidates is null)
        {
            if(!preparation.Geometry.IsCompleted)return true;
            if(!preparation.Geometry.IsCompletedSuccessfully)
            {
                // Reading Exception marks the fault as observed before the preparation is dropped.
                _=preparation.Geometry.Exception;CancelPlanePreparation();Status="这会儿先在这里休息";return true;
            }
            preparation.Candidates=preparation.Geometry.GetAwaiter().GetResult().GetEnumerator();
        }
        if(preparation.Proof is not null)
        {
            // Each proof gets a bounded amount of work per tick and reports Pending until it is
            // decided.
            var state=preparation.Proof.Advance(2);
            if(state==GarreRa.Desktop.PetSupportTransfer.ProofState.Pending)return true;
            if(state==GarreRa.Desktop.PetSupportTransfer.ProofState.Cancelled){CancelPlanePreparation();return false;}
            if(state==GarreRa.Desktop.PetSupportTransfer.ProofState.Accepted)preparation.Choices.Add(preparation.Candidate!);
            preparation.Proof=null;preparation.Candidate=null;return true;
        }
        if(preparation.Candidates.MoveNext())
        {
            preparation.Candidate=preparation.Candidates.Current;
            preparation.Proof=new(preparation.Candidate,_modules,_screen,_content,_decorations,preparation.Current);return true;
        }
        var choices=preparation.Choices;bool fallbackToToys=preparation.FallbackToToys;
        if(choices.Count>0)
        {
            if(preparation.Weights is null)
            {
                var token=preparation.Stop.Token;
                preparation.Weights=System.Threading.Tasks.Task.Run(()=>preparation.Snapshot.DestinationWeights(choices,token),token);
                return true;
            }
            if(!preparation.Weights.IsCompleted)return true;
            if(!preparation.Weights.IsCompletedSuccessfully)
            {
                _=preparation.Weights.Exception;CancelPlanePreparation();Status="这会儿先在这里休息";return true;
            }
        }
        // Even with valid destinations, half of the preparations end without moving. If the
        // routine tried the transfer first, a toy visit is tried instead.
        if(choices.Count==0||_routineRandom.Next(2)==0)
        {
            CancelPlanePreparation();if(fallbackToToys)TryRoutineToys(true);else{QuietChoices++;Status="这会儿安静休息，暂时不玩";}return true;
        }
        // Weights are complete at this point, because a nonempty choice list waits for them above.
        var plan=ChooseWeightedDestination(choices,preparation.Weights!.GetAwaiter().GetResult());CancelPlanePreparation();
        _planePlan=plan;_planeStartX=Idle.X;_planeStep=0;_planeElapsed=0;_lastPlaneTick=_clock;_lastPlaneAt=_clock;_planeAttentionUntil=0;_planeResponseRemaining=0;Idle.Paused=true;
        // Each transfer counts as exactly one of screen-edge, rail or plane starts; arrivals are
        // counted separately on success.
        if(_planePlan.ScreenEdge)ScreenEdgeStarts++;else if(_planePlan.OuterRail)RailStarts++;else PlaneStarts++;
        Status = _planePlan.ScreenEdge ? "沿屏边换个地方：抓稳、换层，再回木沿" : _planePlan.OuterRail ? "自己想换层：抱住外侧木框，落稳后留下来" : "自己想换个木沿：走近、跃迁，落稳后留下来";Changed();return true;
    }
    /// <summary>
    /// Yields candidates in three groups: leaps to upper-beam nodes on other floors (only while on
    /// the upper beam), rail climbs, then screen-edge moves. Each one is wrapped by ApproachPlane
    /// with the walk to its take-off point.
    /// </summary>
    private System.Collections.Generic.IEnumerable<GarreRa.Desktop.PetSupportTransfer.Plan> PlaneCandidates(GarreRa.Desktop.PetShellGeometry.Module source)
    {
        var nodes=GarreRa.Desktop.PetSupportGraph.Resolve(_supportEpoch,_modules,_decorations,_screen,_content);
        foreach(var node in nodes.Where(n=>UpperBeam&&n.Upper&&n.Space.Floor!=Idle.Space.Floor))
            foreach(var owner in node.Owners)
        {
            var target=_modules.First(m=>m.Key==owner);bool right=target.X>source.X;
            // Take-off and landing sit 6 px inside the facing edge, or 102 px (footprint plus
            // margin) from the far edge. Example: a source at X 0, width 300, with the target to
            // its right takes off at 198.
            float dock=right?source.X+source.Width-102:source.X+6,landing=right?target.X+6:target.X+target.Width-102;
            if(_space.CanWalk(Idle.X,dock)&&node.Space.Places.Contains(landing)
                &&GarreRa.Desktop.PetPlaneTransfer.Candidate(new(source.Key,true,dock,Idle.Space.Floor),new(target.Key,true,landing,node.Space.Floor),_supportEpoch,_modules,_screen) is {} leap)
                    yield return ApproachPlane(GarreRa.Desktop.PetSupportTransfer.FromLeap(leap));
        }
        foreach(var rail in RailCandidates(nodes))yield return rail;
        foreach(var edge in ScreenEdgeCandidates(nodes))yield return edge;
    }
    private System.Collections.Generic.IEnumerable<GarreRa.Desktop.PetSupportTransfer.Plan> RailCandidates(System.Collections.Generic.IReadOnlyList<GarreRa.Desktop.PetSupportGraph.Node> nodes)
    {
        foreach(var source in GarreRa.Desktop.PetConnectedBeam.Resolve(SupportModule,_modules,UpperBeam))
        foreach(var node in nodes.Where(n=>n.Space.Floor!=Idle.Space.Floor))
        foreach(var owner in node.Owners)
        foreach(bool right in new[]{false,true})
        {
            var target=_modules.First(m=>m.Key==owner);
            // Rail climbs connect only modules with the same X and width, stacked vertically.
            if(source.X!=target.X||source.Width!=target.Width)continue;
            float dock=right?source.X+6:source.X+source.Width-102,landing=right?target.X+6:target.X+target.Width-102;
            if(_space.CanWalk(Idle.X,dock)&&node.Space.Places.Contains(landing)
                &&GarreRa.Desktop.PetRailTransfer.Candidate(new(source.Key,UpperBeam,dock,Idle.Space.Floor),new(target.Key,node.Upper,landing,node.Space.Floor),right,_supportEpoch,_modules,_screen,_content,_decorations,nodes) is {} rail)
            {
                yield return ApproachPlane(GarreRa.Desktop.PetSupportTransfer.FromRail(rail));
                // A detour variant, when one exists, is offered as an additional candidate.
                if(GarreRa.Desktop.PetRailTransfer.DetourCandidate(rail,_decorations) is {} detour)
                    yield return ApproachPlane(GarreRa.Desktop.PetSupportTransfer.FromRail(detour));
            }
        }
    }
    private System.Collections.Generic.IEnumerable<GarreRa.Desktop.PetSupportTransfer.Plan> ScreenEdgeCandidates(System.Collections.Generic.IReadOnlyList<GarreRa.Desktop.PetSupportGraph.Node> nodes)
    {
        foreach(var source in GarreRa.Desktop.PetConnectedBeam.Resolve(SupportModule,_modules,UpperBeam))
        foreach(var node in nodes.Where(n=>n.Space.Floor!=Idle.Space.Floor))
        foreach(var owner in node.Owners)
        foreach(bool right in new[]{false,true})
        {
            // Like rails, but any target module qualifies; the screen-edge candidate decides
            // feasibility.
            var target=_modules.First(m=>m.Key==owner);float dock=right?source.X+6:source.X+source.Width-102,landing=right?target.X+6:target.X+target.Width-102;
            if(_space.CanWalk(Idle.X,dock)&&node.Space.Places.Contains(landing)
                &&GarreRa.Desktop.PetScreenEdgeTransfer.Candidate(new(source.Key,UpperBeam,dock,Idle.Space.Floor),new(target.Key,node.Upper,landing,node.Space.Floor),right,_supportEpoch,_modules,_screen,_content,_decorations,nodes) is {} edge)
                yield return ApproachPlane(GarreRa.Desktop.PetSupportTransfer.FromScreenEdge(edge));
        }
    }
    /// <summary>
    /// Synchronous form without cancellation.
    /// </summary>
    private GarreRa.Desktop.PetSupportTransfer.Plan ChooseDestination(IReadOnlyList<GarreRa.Desktop.PetSupportTransfer.Plan> choices)
        =>ChooseWeightedDestination(choices,DestinationWeights(choices,System.Threading.CancellationToken.None));
    /// <summary>
    /// A landing that can reach a toy weighs 3 and any other landing 1. Results are cached per
    /// landing, since several plans can share one.
    /// </summary>
    private int[] DestinationWeights(IReadOnlyList<GarreRa.Desktop.PetSupportTransfer.Plan> choices,System.Threading.CancellationToken token)
    {
        var attraction=new System.Collections.Generic.Dictionary<GarreRa.Desktop.PetPlaneTransfer.Landing,int>();
        return choices.Select(p=>{token.ThrowIfCancellationRequested();if(!attraction.TryGetValue(p.To,out var value))attraction[p.To]=value=DestinationHasReachableToy(p.To)?3:1;return value;}).ToArray();
    }
    private GarreRa.Desktop.PetSupportTransfer.Plan ChooseWeightedDestination(IReadOnlyList<GarreRa.Desktop.PetSupportTransfer.Plan> choices,int[] weights)
    {
        // Equal weights pick uniformly; otherwise a ticket is drawn over the sum. Example: weights
        // 3, 1, 1 give ticket 0..4, where 0-2 pick the first, 3 the second and 4 the third.
        if(weights.All(w=>w==weights[0]))return choices[_routineRandom.Next(choices.Count)];
        int ticket=_routineRandom.Next(weights.Sum());
        for(int i=0;i<choices.Count;i++){if(ticket<weights[i])return choices[i];ticket-=weights[i];}
        throw new System.InvalidOperationException("Finite destination weights exhausted.");
    }
    /// <summary>
    /// Tests each toy reachable at the landing by configuring a throwaway instance there and trying
    /// to build a route from the landing x. The 300000 ms same-action rule is applied here as well.
    /// </summary>
    internal bool DestinationHasReachableToy(GarreRa.Desktop.PetPlaneTransfer.Landing landing)
    {
        var beam=GarreRa.Desktop.PetConnectedBeam.Resolve(landing.Module,_modules,landing.Upper);
        foreach(var d in _decorations.Where(d=>d.Pixels.Count>0&&beam.Any(m=>m.Key==d.Choice.Module)&&CandidateOnBeam(d,landing.Upper)))
        {
            var plan=GarreRa.Desktop.PetCompanionBinding.Resolve(d.Choice.Module,d.Choice.Slot,_modules,_decorations,_screen,_content);
            if(!plan.Visible||plan.Floor!=landing.Floor||(plan.Action==_lastRoutineKind&&_clock-_lastRoutineAt<300000))continue;
            var candidate=new PetContinuousLife(false,419);
            candidate.Configure(landing.Module,_modules,_decorations,_screen,_content,false,_clock,false,landing.Upper?GarreRa.Desktop.PetDecorationLayout.Slot.Top:GarreRa.Desktop.PetDecorationLayout.Slot.Bottom);
            candidate.Target=d;candidate._plan=plan;candidate._space=candidate.ResolveSpace();
            if(candidate.Idle.RebindAt(candidate._space,landing.X,false,false,_clock,false)&&candidate.BuildRoute() != null)return true;
        }
        return false;
    }
    /// <summary>
    /// Wraps a support transfer with ground steps: stand up, turn toward the take-off direction if
    /// needed, walk 2 px per cel to the take-off x, play the transfer's own steps, then settle for
    /// three cels on the landing support.
    /// </summary>
    private GarreRa.Desktop.PetSupportTransfer.Plan ApproachPlane(GarreRa.Desktop.PetSupportTransfer.Plan leap)
    {
        var steps=new List<GarreRa.Desktop.PetRailTransfer.Step>();float x=Idle.X;bool right=Idle.Right;
        void Step(GarreRa.Desktop.PetPlaneTransfer.Cel cel,bool upper)=>steps.Add(new(cel,GarreRa.Desktop.PetRailTransfer.Contact.Ground,new(cel.Support,upper,cel.X,cel.Floor)));
        void One(GarreRa.Desktop.PetIdleLife.Mood mood,int cel,int hold,string phase)=>Step(new(x,Idle.Space.Floor,right,GarreRa.Desktop.PetPlaneTransferSprites.Pose.Stand,hold,GarreRa.Desktop.PetConnectedBeam.Owner(x,GarreRa.Desktop.PetConnectedBeam.Resolve(SupportModule,_modules,UpperBeam)).Key??SupportModule,
            GarreRa.Desktop.PetIdleSprites.Local(mood,cel,0,false),phase),UpperBeam);
        One(GarreRa.Desktop.PetIdleLife.Mood.Awake,0,120,"准备换沿");for(int c=0;c<3;c++)One(GarreRa.Desktop.PetIdleLife.Mood.Rising,c,180,"起身换沿");
        // Turn cels are floor-relative, so they are shifted down 64 into the idle-sprite box and
        // mirrored here for right-facing cels.
        bool leapFacing=leap.Cels[0].Right;if(right!=leapFacing){for(int frame=0;frame<6;frame++){bool facing=frame<3?right:leapFacing;int cel=leapFacing?frame:5-frame;Step(new(x,Idle.Space.Floor,facing,GarreRa.Desktop.PetPlaneTransferSprites.Pose.Stand,90,SupportOwner,GarreRa.Desktop.PetBoxReturnTurn.Cat(cel).Select(p=>p with{X=facing?96-p.X-p.Width:p.X,Y=p.Y+64}).ToArray(),"转向落点"),UpperBeam);}right=leapFacing;}
        int walk=0;while(x!=leap.From.X){x+=System.Math.Sign(leap.From.X-x)*2;One(GarreRa.Desktop.PetIdleLife.Mood.Walking,walk++%8,100,"走近起跳处");}
        steps.AddRange(leap.Steps);x=leap.To.X;right=leap.Cels[^1].Right;for(int c=0;c<3;c++)Step(new(x,leap.To.Floor,right,GarreRa.Desktop.PetPlaneTransferSprites.Pose.Recover,180,leap.To.Module,GarreRa.Desktop.PetIdleSprites.Local(GarreRa.Desktop.PetIdleLife.Mood.Settling,c,0,false),"新木沿伏下"),leap.To.Upper);
        return leap.WithSteps(steps);
    }
    /// <summary>
    /// During a transfer, a presence event opens a 450 ms window for looking around. It is ignored
    /// while a look is already playing or during the 4000 ms cooldown.
    /// </summary>
    private bool ObservePlanePresence()
    {
        if(PlaneResponding||_clock<_attentionCooldownUntil){Status="已经听见：继续换沿，不重复回应";return false;}
        _planeAttentionUntil=_clock+450;if(TryPlaneAttention())return true;
        Status="换沿时听见了：落稳再看看，事件不排队";return false;
    }
    /// <summary>
    /// On rail or screen-edge contact, the pet looks only during holding phases, using a mirrored
    /// look-down pose. Otherwise it looks only while standing on a support in a settled pose
    /// (stand, recover, planted walking cels, or the last rising cel).
    /// </summary>
    private bool TryPlaneAttention()
    {
        if(_planeAttentionUntil==0)return false;if(_clock>_planeAttentionUntil){_planeAttentionUntil=0;return false;}
        var cel=_planePlan!.Cels[_planeStep];var contact=_planePlan.Steps[_planeStep];
        if((_planePlan.OuterRail&&contact.Contact==GarreRa.Desktop.PetRailTransfer.Contact.Rail)||(_planePlan.ScreenEdge&&contact.Contact==GarreRa.Desktop.PetRailTransfer.Contact.ScreenEdge))
        {
            if(cel.Phase is not ("抱住侧框" or "抱住屏边" or "四爪抱稳" or "收爪抱稳" or "抱稳看一眼"))return false;
            var look=GarreRa.Desktop.PetRailClimbSprites.Local(GarreRa.Desktop.PetRailClimbSprites.Pose.LookDown).Select(p=>p with{X=96-p.X-p.Width}).ToArray();
            return BeginTransferAttention(cel with{Drawing=look,Duration=220,Phase="抱稳木框，朝动静看看"},contact);
        }
        bool settled=cel.Drawing==null&&cel.Pose is GarreRa.Desktop.PetPlaneTransferSprites.Pose.Stand or GarreRa.Desktop.PetPlaneTransferSprites.Pose.Recover
            ||cel.Drawing!=null&&(cel.Drawing.SequenceEqual(GarreRa.Desktop.PetIdleSprites.Local(GarreRa.Desktop.PetIdleLife.Mood.Walking,0,0,false))||cel.Drawing.SequenceEqual(GarreRa.Desktop.PetIdleSprites.Local(GarreRa.Desktop.PetIdleLife.Mood.Walking,4,0,false))||cel.Drawing.SequenceEqual(GarreRa.Desktop.PetIdleSprites.Local(GarreRa.Desktop.PetIdleLife.Mood.Rising,2,0,false)));
        if(cel.Support.Length==0||!settled)return false;
        var response=cel with{Drawing=null,Pose=GarreRa.Desktop.PetPlaneTransferSprites.Pose.Look,Duration=220,Phase="落稳后关注动静"};
        return BeginTransferAttention(response,contact);
    }
    private bool BeginTransferAttention(GarreRa.Desktop.PetPlaneTransfer.Cel response,GarreRa.Desktop.PetRailTransfer.Step contact)
    {
        // The look pose is checked as a one-step plan against the current layout; if it is unsafe
        // the window closes without a response.
        if(!GarreRa.Desktop.PetSupportTransfer.Safe(_planePlan!.WithSteps([contact with{Cel=response}]),_modules,_screen,_content,_decorations)){_planeAttentionUntil=0;return false;}
        _planeResponse=response;_planeResponseRemaining=220;_planeAttentionUntil=0;_attentionCooldownUntil=_clock+4000;AttentionResponses++;
        Status="脚步落稳，看看动静，再继续换沿";Changed();return true;
    }
    /// <summary>
    /// Advances the transfer by the elapsed time. A running look response uses up time first, then
    /// cels advance one by one, trying a pending look at each boundary. A layout epoch change
    /// cancels the transfer and lets the rest of Tick run.
    /// </summary>
    private bool TickPlaneTransfer()
    {
        double delta=System.Math.Max(0,_clock-_lastPlaneTick);_lastPlaneTick=_clock;if(!Transferring)return false;if(_paused)return true;
        if(_planePlan!.Epoch!=_supportEpoch){CancelPlaneTransfer();return false;}
        while(Transferring)
        {
            if(_planeResponseRemaining>0){double consumed=System.Math.Min(delta,_planeResponseRemaining);_planeResponseRemaining-=consumed;delta-=consumed;if(_planeResponseRemaining>0)return true;_planeResponse=null;Changed();}
            double remaining=_planePlan!.Cels[_planeStep].Duration-_planeElapsed;
            if(delta<remaining){_planeElapsed+=delta;return true;}
            delta-=remaining;_planeElapsed=0;_planeStep++;Changed();
            // Reaching the last cel lands the pet at once, and any leftover time in this call is
            // discarded.
            if(_planeStep==_planePlan.Cels.Count){CompletePlaneTransfer();return true;}
            TryPlaneAttention();
            if(delta==0)return true;
        }
        return true;
    }
    /// <summary>
    /// Reads the landing before cancelling clears the plan, then leases the destination so
    /// targeting and spaces follow it. If the idle model cannot rebind there, the pet hides and
    /// waits for RecoverSupport, and no visit is counted.
    /// </summary>
    private void CompletePlaneTransfer()
    {
        var landing=_planePlan!.To;bool right=_planePlan.Cels[^1].Right;bool railArrival=_planePlan.OuterRail;bool edgeArrival=_planePlan.ScreenEdge;CancelPlaneTransfer();
        _supportLease=(landing.Module,landing.Upper);SelectSupportTarget();_space=ResolveSpace();
        // Both calls must succeed; a failed rebind skips the resume.
        bool restarted=Idle.RebindAt(_space,landing.X,right,_reduced,_clock,false)&&Idle.ResumeAt(_space,landing.X,right,_reduced,_clock);
        if(!restarted)
        {
            Idle.Hide(_clock);AwaitingSupport=true;_supportStable=0;_supportClock=_clock;
        }
        else
        {
            _hasAnchor=true;_hiddenAt=null;AwaitingSupport=false;
            var module=_modules.First(m=>m.Key==landing.Module);_supportOrigin=new(module.Key,landing.Upper,landing.X-module.X,landing.Floor-module.Y,right,true);
        }
        Idle.Paused=_paused;if(restarted)
        {
            if(edgeArrival)ScreenEdgeVisits++;else if(railArrival)RailVisits++;else PlaneVisits++;
        }
        // The transfer cooldown and the routine wait restart from the landing, whether or not the
        // pet was re-seated.
        _lastPlaneAt=_clock;_routineClock=_clock;ScheduleRoutine();Status=restarted?"新木沿落稳：留在这里，继续日常休息":"目的地暂不能休息：安全暂避，不计作迁移成功";Changed();
    }
    private IReadOnlyList<GarreRa.Desktop.PetShellGeometry.Patch> PlanePixels() => PlaneCel.Pixels;

    /// <summary>
    /// Applies a new transient overlay. The current transfer, route plus response, or resting spot
    /// is rechecked against it. If still safe, it continues, and an idle pet only updates its
    /// clearance. Otherwise Configure runs in full, which cancels the activity and re-seats or
    /// hides the pet.
    /// </summary>
    private void UpdateTransientContent(IReadOnlyList<GarreRa.Desktop.PetDecorationLayout.Box> content,long now)
    {
        if(_transientContent.SequenceEqual(content))return;
        _transientContent=[.. content];_content=[.. _baseContent,.. _transientContent];_space=ResolveSpace();
        bool safe=Transferring
            ?GarreRa.Desktop.PetSupportTransfer.Safe(_planePlan!.WithSteps(_planePlan.Steps.Skip(_planeStep).ToArray()),_modules,_screen,_content,_decorations)
                              &&(_planeResponseRemaining<=0||GarreRa.Desktop.PetSupportTransfer.Safe(_planePlan.WithSteps([_planePlan.Steps[_planeStep] with{Cel=_planeResponse!}]),_modules,_screen,_content,_decorations))
            :Busy?_space.Places.Contains(_homeX)&&(_route!.Skip(_step).Concat(_contextResponse?.Skip(_responseStep) ?? []).All(step=>SafeStep(step,_routeFloor,_plan!,RestPixels(_plan!))))
            :!AwaitingSupport&&Idle.State!=GarreRa.Desktop.PetIdleLife.Mood.Hidden&&_space.Places.Contains(Idle.X);
        if(safe){if(!Busy&&!Transferring){var before=(Idle.State,Idle.Cel,Idle.Micro,Idle.StandingAlert);Idle.UpdateClearance(_space);var after=(Idle.State,Idle.Cel,Idle.Micro,Idle.StandingAlert);if(before!=after)Changed();}return;}
        // A hidden pet is left alone here; RecoverSupport reads the refreshed spaces on its next
        // tick.
        if(AwaitingSupport)return;
        _invalidatingTransient=true;
        try{Configure(_module,_modules,_decorations,_screen,_baseContent,_reduced,now,false,_slot,_transientContent);}
        finally{_invalidatingTransient=false;}
    }

    /// <summary>
    /// Box, yarn and hammock rest as frame-0 accessory plus foreground; other actions rest as the
    /// target's drawn pixels.
    /// </summary>
    private static IReadOnlyList<GarreRa.Desktop.PetShellGeometry.Patch> RestPixels(GarreRa.Desktop.PetCompanionBinding.Plan plan)=>plan.Action is GarreRa.Desktop.PetCompanionBinding.Action.Box or GarreRa.Desktop.PetCompanionBinding.Action.Yarn or GarreRa.Desktop.PetCompanionBinding.Action.Hammock ? GarreRa.Desktop.PetCompanionBinding.Accessory(plan,0).Concat(GarreRa.Desktop.PetCompanionBinding.Foreground(plan,0)).ToArray() : (plan.Target?.Pixels ?? []);
}
