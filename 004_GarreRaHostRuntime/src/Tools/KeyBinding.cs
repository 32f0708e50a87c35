using System.Text.Json;

namespace GarreRa.HostRuntime.Tools;

/// <summary>One bound input: device, instance and input.</summary>
internal sealed record KeyBinding(
    string Device,
    int Instance,
    string Input,
    bool Customized,
    int? MultiTap = null,
    string? Mode = null);
