/*
 * Immutable records holding a native overlay's reported state: applied revision, window
 * visibility, first-frame status, and nested hotkey and preview observations.
 */
namespace GarreRa.HostRuntime.Onboarding;
public sealed record NativeOverlayObservation(string RuntimeId,long AppliedRevision,
string WindowState,bool NativeWindowVisible,bool FirstFrameCommitted,
NativeOverlayHotkeyObservation Hotkey,NativeOverlayPreviewObservation Preview);
public sealed record NativeOverlayHotkeyObservation(string State,string Binding,
long ConfigurationRevision,long AcceptedInputCount,string LastOutcome);
