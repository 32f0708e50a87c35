namespace GarreRa.Desktop;

internal static partial class PetIdleSprites
{
    /// <summary>
    /// The local sprite of one idle state in the 96x64 box. Rising runs rest, crouch, stand (cels 0
    /// to 2) and Settling the reverse; Waking opens the eyes up the rest rungs 3, 2, 1. Micro 1 is a
    /// blink (the next rest rung), 2 to 6 the ear motions of EarOn; asleep or waking, any micro lays
    /// the ear down. A standing alert is the standing pose.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> Local(PetIdleLife.Mood mood, int cel = 0, int micro = 0, bool standingAlert = false)
    {
        var rest = RestFrames.Value;
        switch (mood)
        {
            case PetIdleLife.Mood.Hidden: return [];
            case PetIdleLife.Mood.Walking: return WalkFrames.Value[cel & 7];
            case PetIdleLife.Mood.Stretching: return Stretch(cel, micro);
            case PetIdleLife.Mood.Asleep: return Sleeping(micro);
            case PetIdleLife.Mood.Rising or PetIdleLife.Mood.Settling:
                int step = Math.Clamp(mood == PetIdleLife.Mood.Rising ? cel : 2 - cel, 0, 2);
                return step == 0 ? rest[0] : step == 1 ? Crouched.Value : Standing.Value;
            case PetIdleLife.Mood.Waking:
                var waking = rest[3 - Math.Clamp(cel, 0, 2)];
                return micro == 0 ? waking : EarOn(waking, 2, true);
            case PetIdleLife.Mood.Alert when standingAlert: return Standing.Value;
        }
        // Awake and a sitting alert rest on rung 0, drowsy on the half-shut rung 1.
        bool drowsy = mood == PetIdleLife.Mood.Drowsy;
        int rung = drowsy ? 1 : 0;
        if (micro == 1) return rest[rung + 1];
        return micro is >= 2 and <= 6 ? EarOn(rest[rung], micro, drowsy) : rest[rung];
    }
}
