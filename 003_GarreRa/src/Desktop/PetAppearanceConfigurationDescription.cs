/*
 * Builds the JSON schema for the pet's scene-decoration settings, giving every visible label cn,
 * tw and en variants through Text. For each owner, Squads and Members, and each slot value, one
 * section lists the decoration kinds allowed there, and each kind carries position, color and
 * mount fields. Anonymous objects keep their property names as written, so renaming a property
 * changes the JSON key.
 */
using System.Text.Json;

namespace GarreRa.Desktop;

internal static class PetAppearanceConfigurationDescription
{
    internal static JsonElement Build()
    {
        object[] colors =
        [
            Choice(0, Text("雾紫", "霧紫", "Muted lilac")),
            Choice(1, Text("苔绿", "苔綠", "Sage")),
            Choice(2, Text("陶橘", "陶橘", "Clay orange"))
        ];
        Dictionary<PetDecorationLayout.Kind, object> kinds = new()
        {
            [PetDecorationLayout.Kind.Mouse] = Text("布老鼠", "布老鼠", "Fabric mouse"),
            [PetDecorationLayout.Kind.Yarn] = Text("毛线球", "毛線球", "Yarn ball"),
            [PetDecorationLayout.Kind.Box] = Text("纸箱", "紙箱", "Cardboard box"),
            [PetDecorationLayout.Kind.Feather] = Text("羽毛", "羽毛", "Feather"),
            [PetDecorationLayout.Kind.Bell] = Text("铃铛", "鈴鐺", "Bell"),
            [PetDecorationLayout.Kind.Sisal] = Text("磨爪绳", "磨爪繩", "Scratch rope"),
            [PetDecorationLayout.Kind.Hammock] = Text("吊床", "吊床", "Hammock")
        };
        // Indexed by the slot's integer value when each section is built, so every Slot value must
        // fall within these six entries, in this order.
        object[] labels =
        [
            Text("上沿", "上沿", "Top rail"), Text("左侧", "左側", "Left side"), Text("右侧", "右側", "Right side"),
            Text("左侧缠绳", "左側纏繩", "Left rope wrap"), Text("右侧缠绳", "右側纏繩", "Right rope wrap"),
            Text("下沿", "下沿", "Bottom rail")
        ];
        List<object> sections = [];
        foreach (string owner in new[] { "Squads", "Members" })
        {
            foreach (PetDecorationLayout.Slot slot in Enum.GetValues<PetDecorationLayout.Slot>())
            {
                // Top and Bottom slots run horizontally, so their positions read left to right;
                // every other slot reads top to bottom. Values 0 to 2 mean the same step either
                // way.
                object[] positions = slot is PetDecorationLayout.Slot.Top or PetDecorationLayout.Slot.Bottom ?
                    [Choice(0, Text("偏左", "偏左", "Left")), Choice(1, Text("居中", "居中", "Center")), Choice(2, Text("偏右", "偏右", "Right"))] :
                    [Choice(0, Text("偏上", "偏上", "Upper")), Choice(1, Text("居中", "居中", "Middle")), Choice(2, Text("偏下", "偏下", "Lower"))];
                List<object> kindOptions = [];
                // Kinds that PetDecorationLayout.Allowed rejects for this slot are left out, so a
                // slot can end up with an empty options list.
                foreach (PetDecorationLayout.Kind kind in kinds.Keys.Where(k => PetDecorationLayout.Allowed(slot, k)))
                {
                    // Free placement is offered for every kind. Bell and Sisal add value 1 and
                    // Feather adds value 2, so a Feather's mount choices are 0 and 2, never 1.
                    List<object> mounts = [Choice(0, Text("自由布置", "自由佈置", "Free placement"))];
                    if (kind is PetDecorationLayout.Kind.Bell or PetDecorationLayout.Kind.Sisal)
                        mounts.Add(Choice(1, Text("挂在上沿", "掛在上沿", "Hang from top rail")));
                    if (kind == PetDecorationLayout.Kind.Feather) mounts.Add(Choice(2, Text("挂在下沿", "掛在下沿", "Hang from bottom rail")));
                    // Position starts at 1, the centered choice; color and mount start at their
                    // first entries.
                    kindOptions.Add(new
                    {
                        value = (int)kind,
                        label = kinds[kind],
                        fields = new object[]
                        {
                            Field("position", Text("位置", "位置", "Position"), 1, positions),
                            Field("color", Text("配色", "配色", "Color"), 0, colors),
                            Field("mount", Text("挂置方式", "掛置方式", "Placement"), 0, [.. mounts])
                        }
                    });
                }
                // The id joins owner and slot name, for example Squads-Top, while bind repeats
                // both with the slot as its integer; path is "kind", and each option's value is a
                // Kind's integer.
                sections.Add(new
                {
                    id = $"{owner}-{slot}",
                    title = owner == "Squads" ? Text("概况模块", "概況模組", "Overview module") : Text("成员模块", "成員模組", "Members module"),
                    description = labels[(int)slot],
                    bind = new { scope = owner, slot = (int)slot },
                    path = "kind",
                    options = kindOptions
                });
            }
        }
        // preview is null when PetAppearancePreview could not load a valid thumbnail; the one
        // top-level field toggles a black module background and starts as false.
        return JsonSerializer.SerializeToElement(new
        {
            schemaVersion = 1,
            target = "GaldaLia",
            characterId = "galdalia",
            profileVersion = 1,
            layout = "decorations",
            preview = PetAppearancePreview.Description,
            title = Text("场景布置", "場景佈置", "Scene decorations"),
            fields = new object[] { Field("blackBackground", Text("模块背景", "模組背景", "Module background"), false,
            [
                Choice(false, Text("默认", "預設", "Original")),
                Choice(true, Text("黑色", "黑色", "Black"))
            ]) },
            description = Text("默认不放置装饰。猫会自行活动；贴边或模块融合时，放不下的物件会收纳，配置不会删除。", "預設不放置裝飾。貓會自行活動；貼邊或模組融合時，放不下的物件會收納，設定不會刪除。", "No decorations by default. The cat acts on its own. Items without room are stowed at screen edges or joined modules; your choices are kept."),
            sections
        });
    }

    /// <summary>
    /// Each helper wraps its arguments in an anonymous object whose property names become the JSON
    /// keys.
    /// </summary>
    internal static object Text(string cn, string tw, string en) => new { cn, tw, en };
    internal static object Choice(object value, object label) => new { value, label };
    internal static object Field(string key, object label, object initial, object[] options) =>
        new { key, label, initial, options };
}
