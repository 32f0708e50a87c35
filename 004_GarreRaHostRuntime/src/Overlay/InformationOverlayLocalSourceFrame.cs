/*
 * Hands out a captured local overlay observation, and module frames built from it, only while a
 * liveness delegate reports the frame as current. RestrictTo wraps that check with an owner check.
 * ReadModules builds a source-resolution context from the stored key, generation and clock, then
 * captures module frames. When it cannot, it returns a failure code instead of a frame.
 */
namespace GarreRa.HostRuntime.Overlay;

public sealed class InformationOverlayLocalSourceFrame
{
    private readonly string _key;
    private readonly long _generation;
    private readonly InformationOverlayLocalObservation _observation;
    private readonly Func<bool> _current;
    private readonly Func<DateTimeOffset> _now;

    internal InformationOverlayLocalSourceFrame(
        string key,
        long generation,
        InformationOverlayLocalObservation observation,
        Func<bool> current,
        Func<DateTimeOffset> now)
    {
        _key = key;
        _generation = generation;
        _observation = observation;
        _current = current;
        _now = now;
    }

    public static InformationOverlayLocalSourceFrame Unavailable { get; } = new(
        "unavailable-local",
        0,
        InformationOverlayLocalObservation.Unavailable,
        () => false,
        () => DateTimeOffset.UtcNow);

    /// <summary>
    /// Any exception thrown by the liveness delegate counts as not current, so callers fall back to
    /// the unavailable observation or a failure code instead of seeing the exception.
    /// </summary>
    private bool Current()
    {
        try { return _current(); } catch { return false; }
    }

    internal InformationOverlayLocalSourceFrame RestrictTo(Func<bool> ownerCurrent) =>
        new(_key, _generation, _observation, () => ownerCurrent() && Current() && ownerCurrent(), _now);

    public InformationOverlayLocalObservation Read() =>
        Current() ? _observation : InformationOverlayLocalObservation.Unavailable;

    public InformationOverlayModuleReadResult ReadModules(
        InformationOverlayRuntimeWorkspace workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        // The invalid-preset check runs before the liveness check, so a misconfigured workspace
        // reports its preset code even when the frame is stale.
        if (workspace.HasInvalidConfiguration)
            return new(null, "overlay.workspace_invalid_preset");
        if (!workspace.UsesModuleSources ||
            workspace.Sources is null ||
            !Current())
        {
            return new(null, "overlay.identity_unavailable");
        }

        try
        {
            var context = new Core.Overlay.OverlaySourceResolutionContext(
                _key,
                _generation,
                _now(),
                Core.Overlay.OverlaySourceBinding.Automatic,
                null,
                null,
                new Dictionary<string, Core.Overlay.OverlaySourceLease>());
            // Current is passed as a delegate so the capture can recheck liveness while it runs;
            // any exception becomes source_unavailable.
            return InformationOverlayModuleFrame.TryCapture(
                workspace.Sources,
                context,
                _ => null,
                Current,
                _ => false,
                visibleModules: Core.Overlay.OverlayModuleSourceResolver.VisibleModules(
                    workspace.Settings));
        }
        catch { return new(null, "overlay.source_unavailable"); }
    }
}

public sealed record InformationOverlayModuleReadResult(
    InformationOverlayModuleFrame? Frame,
    string? FailureCode = null);
