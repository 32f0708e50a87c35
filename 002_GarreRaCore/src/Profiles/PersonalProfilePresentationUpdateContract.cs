/*
 * Holds one cosmetic and visibility update as an immutable record, with an expected revision
 * alongside the presentation fields and the module list; the constructor copies each argument into
 * the init-only property of the same name.
 */
using System.Text.Json.Serialization;

namespace GarreRa.Core.Profiles;

/// <summary>
/// Self-service cosmetic and visibility update.  It has no gameplay members.
/// </summary>
public sealed record PersonalProfilePresentationUpdateContract
{
    public PersonalProfilePresentationUpdateContract(
        long ExpectedRevision,
        string Visibility,
        string CallSign,
        int AvatarStyle,
        string WallpaperId,
        string Introduction,
        PersonalProfileModuleContract[] Modules)
    {
        this.ExpectedRevision = ExpectedRevision;
        this.Visibility = Visibility;
        this.CallSign = CallSign;
        this.AvatarStyle = AvatarStyle;
        this.WallpaperId = WallpaperId;
        this.Introduction = Introduction;
        // This stores the caller's array reference, not a copy, so later changes to that array
        // show through this record even though the property is init-only.
        this.Modules = Modules;
    }
    public long ExpectedRevision { get; init; }
    public string Visibility { get; init; }
    public string CallSign { get; init; }
    public int AvatarStyle { get; init; }
    public string WallpaperId { get; init; }
    public string Introduction { get; init; }
    public PersonalProfileModuleContract[] Modules { get; init; }
}
