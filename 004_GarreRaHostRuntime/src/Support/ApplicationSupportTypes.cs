namespace GarreRa.HostRuntime.Support;

// The results of the support and diagnostics readers (IApplicationDataLocationReader,
// IApplicationSupportInspector, IRuntimeOverlayStatusReader). Nothing in the program calls those
// readers and no request asks for them, so the results carry nothing yet.

internal sealed record ApplicationDataLocation;

internal sealed record ApplicationSupportSnapshot;

public sealed record RuntimeOverlayStatus;
