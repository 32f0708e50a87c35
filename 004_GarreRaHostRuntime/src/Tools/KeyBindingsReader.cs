using System.Text;
using System.Xml;
using System.Xml.Linq;
using GarreRa.HostRuntime.Presence;

namespace GarreRa.HostRuntime.Tools;

/// <summary>
/// Reads the game's key bindings of one channel of the installation that holds the selected game
/// log (<c>&lt;installation&gt;/&lt;CHANNEL&gt;/Game.log</c>). The player's changes are the rebinds of
/// <c>&lt;channel&gt;/user/client/0/Profiles/default/actionmaps.xml</c>; with the real game's defaults
/// they lie over the actions of <c>&lt;channel&gt;/Data/Libs/Config/defaultProfile.xml</c>, and an
/// action the defaults do not know is left out. Map and action names come from the
/// <c>global.ini</c> of a localization folder in <c>&lt;channel&gt;/data/Localization</c>.
/// State is "unselected" without a selected log, "missing" when the player changed nothing yet,
/// "format" for a file that cannot be read as bindings, and "ready" otherwise.
/// </summary>
internal sealed class KeyBindingsReader(Func<string?> selectedGameLog, bool realGameDefaults)
{
    private const long MaximumBindingsBytes = 4L * 1024 * 1024;
    private const long MaximumDefaultsBytes = 16L * 1024 * 1024;
    private const long MaximumNamesBytes = 64L * 1024 * 1024;
    private const string Unknown = "none";

    /// <summary>Input prefixes of the game's rebinds ("kb1_lalt+u", "mo1_mouse2") and their devices.</summary>
    private static readonly Dictionary<string, string> Devices = new(StringComparer.Ordinal)
    {
        ["kb"] = "keyboard", ["mo"] = "mouse", ["js"] = "joystick", ["gp"] = "gamepad",
    };

    internal static bool ValidChannel(string? channel) => GameLogLocator.ValidChannel(channel);

    /// <summary>A language tag such as "zh-CN" or "en".</summary>
    internal static bool ValidLanguage(string? language) =>
        language is { Length: >= 2 and <= 35 } && language.Split('-') is var parts
        && parts[0].Length is 2 or 3 && parts[0].All(char.IsAsciiLetterLower)
        && parts.Skip(1).All(static part => part.Length is >= 2 and <= 8 && part.All(char.IsAsciiLetterOrDigit));

    /// <summary>A localization folder name of the game, such as "english" or "chinese_(simplified)".</summary>
    internal static bool ValidLocalization(string? localization) =>
        localization is { Length: >= 2 and <= 64 } && char.IsAsciiLetterLower(localization[0])
        && localization.All(static c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '_' or '-' or '(' or ')');

    internal KeyBindingsSnapshot Read(string channel, string language, string? localization)
    {
        if (selectedGameLog() is not { } log || GameLogLocator.ChannelOf(log) is null
            || Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(log))) is not { } installation)
        {
            return new("unselected", channel, "", null, Unknown, []);
        }

        var folder = Path.Combine(installation, channel);
        var path = Path.Combine(folder, "user", "client", "0", "Profiles", "default", "actionmaps.xml");
        var localizations = Localizations(folder);
        var chosen = localization is not null && localizations.Contains(localization) ? localization : Preferred(localizations, language);
        var fallback = localization is not null && chosen != localization;
        var file = new FileInfo(path);
        var modified = file.Exists ? new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero) : (DateTimeOffset?)null;
        KeyBindingDefaults? defaults;
        Dictionary<(string Map, string Action), List<KeyBinding>>? rebinds;
        try
        {
            defaults = realGameDefaults ? Defaults(Path.Combine(folder, "Data", "Libs", "Config", "defaultProfile.xml")) : null;
            rebinds = file.Exists ? Rebinds(path) : null;
        }
        catch (Exception error) when (error is XmlException or InvalidDataException or DecoderFallbackException)
        {
            return new("format", channel, path, modified, Unknown, [], Localizations: localizations,
                Localization: chosen, LocalizationFallback: fallback);
        }

        var maps = Merge(defaults?.Maps, rebinds ?? []);
        var namesState = "unused";
        string? namesPath = null;
        if (chosen is not null && maps.Count != 0)
        {
            namesPath = Path.Combine(folder, "data", "Localization", chosen, "global.ini");
            var keys = maps.SelectMany(static map => map.Actions.Select(static action => action.LabelKey).Append(map.LabelKey))
                .OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (Names(namesPath, keys) is { } names)
            {
                namesState = "ready";
                maps = [.. maps.Select(map => map with
                {
                    LocalizedName = Name(names, map.LabelKey),
                    Actions = [.. map.Actions.Select(action => action with { LocalizedName = Name(names, action.LabelKey) })],
                })];
            }
            else
            {
                namesState = "format";
            }
        }

        return new(rebinds is null ? "missing" : "ready", channel, path, modified, defaults?.Version ?? Unknown, maps,
            namesState, namesPath, defaults?.Release, localizations, chosen, fallback);
    }

    /// <summary>
    /// Localization folders holding a global.ini, in ordinal order; folder names that are no valid
    /// localization are left out.
    /// </summary>
    private static string[] Localizations(string folder)
    {
        var root = Path.Combine(folder, "data", "Localization");
        if (!Directory.Exists(root))
        {
            return [];
        }

        return [.. Directory.EnumerateDirectories(root).Select(Path.GetFileName).OfType<string>()
            .Where(name => ValidLocalization(name) && File.Exists(Path.Combine(root, name, "global.ini")))
            .Order(StringComparer.Ordinal)];
    }

    /// <summary>
    /// Without a usable requested localization, a Chinese language takes the first Chinese
    /// localization and any other language English, when present.
    /// </summary>
    private static string? Preferred(string[] localizations, string language) =>
        (language.StartsWith("zh", StringComparison.Ordinal)
            ? localizations.FirstOrDefault(static name => name.StartsWith("chinese", StringComparison.Ordinal))
            : null) ?? localizations.FirstOrDefault(static name => name == "english");

    /// <summary>
    /// The game's default profile: &lt;profile version="…"&gt; with &lt;actionmap name UILabel&gt;
    /// holding &lt;action name UILabel activationMode keyboard mouse joystick gamepad&gt;, a device
    /// input given as an attribute or as a child element with input and multiTap. A missing file
    /// gives null.
    /// </summary>
    private static KeyBindingDefaults? Defaults(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var root = Load(path, MaximumDefaultsBytes);
        if (root.Name.LocalName != "profile")
        {
            throw new InvalidDataException();
        }

        var maps = root.Elements("actionmap").Select(map => new KeyBindingMap(
            Required(map, "name"),
            [.. map.Elements("action").Select(action => new KeyBindingAction(
                Required(action, "name"),
                [.. Devices.Values.SelectMany(device => DefaultBindings(action, device))],
                Label(action)))],
            Label(map))).ToArray();
        return new(root.Attribute("version")?.Value ?? Unknown, maps);
    }

    private static IEnumerable<KeyBinding> DefaultBindings(XElement action, string device)
    {
        var mode = action.Attribute("activationMode")?.Value;
        if (action.Attribute(device)?.Value.Trim() is { Length: > 0 } input)
        {
            yield return new(device, 1, input, false, null, mode);
        }

        foreach (var element in action.Elements(device))
        {
            if (element.Attribute("input")?.Value.Trim() is { Length: > 0 } nested)
            {
                yield return new(device, 1, nested, false, MultiTap(element), element.Attribute("activationMode")?.Value ?? mode);
            }
        }
    }

    /// <summary>
    /// The player's file: &lt;ActionMaps&gt;, its default &lt;ActionProfiles&gt; (or, in older files,
    /// the root itself) holding &lt;actionmap name&gt; &lt;action name&gt; &lt;rebind input multiTap
    /// activationMode&gt;. An input is a device prefix, its instance, "_" and the input; an empty
    /// input clears the device's default. An input of an unknown device is left out.
    /// </summary>
    private static Dictionary<(string Map, string Action), List<KeyBinding>> Rebinds(string path)
    {
        var root = Load(path, MaximumBindingsBytes);
        if (root.Name.LocalName != "ActionMaps")
        {
            throw new InvalidDataException();
        }

        var profile = root.Elements("ActionProfiles").FirstOrDefault(static p => p.Attribute("profileName")?.Value is null or "default") ?? root;
        var result = new Dictionary<(string, string), List<KeyBinding>>();
        foreach (var map in profile.Elements("actionmap"))
        {
            var mapName = Required(map, "name");
            foreach (var action in map.Elements("action"))
            {
                var key = (mapName, Required(action, "name"));
                if (!result.TryGetValue(key, out var bindings))
                {
                    result[key] = bindings = [];
                }

                foreach (var rebind in action.Elements("rebind"))
                {
                    var input = rebind.Attribute("input")?.Value ?? "";
                    var separator = input.IndexOf('_');
                    var prefix = separator < 0 ? input : input[..separator];
                    var letters = new string(prefix.TakeWhile(char.IsAsciiLetter).ToArray());
                    if (!Devices.TryGetValue(letters, out var device)
                        || !int.TryParse(prefix[letters.Length..], out var instance) || instance is < 1 or > 16)
                    {
                        continue;
                    }

                    bindings.Add(new(device, instance, separator < 0 ? "" : input[(separator + 1)..].Trim(), true,
                        MultiTap(rebind), rebind.Attribute("activationMode")?.Value));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// With defaults, each default action keeps its defaults for the devices the player did not
    /// rebind; without them the player's maps stand alone.
    /// </summary>
    private static IReadOnlyList<KeyBindingMap> Merge(IReadOnlyList<KeyBindingMap>? defaults,
        Dictionary<(string Map, string Action), List<KeyBinding>> rebinds)
    {
        if (defaults is null)
        {
            return [.. rebinds.GroupBy(static pair => pair.Key.Map, StringComparer.Ordinal).Select(map => new KeyBindingMap(map.Key,
                [.. map.Select(static pair => new KeyBindingAction(pair.Key.Action, [.. pair.Value.Where(static b => b.Input.Length > 0)]))]))];
        }

        return [.. defaults.Select(map => map with
        {
            Actions = [.. map.Actions.Select(action =>
            {
                if (!rebinds.TryGetValue((map.Name, action.Name), out var changed))
                {
                    return action;
                }

                var devices = changed.Select(static b => b.Device).ToHashSet(StringComparer.Ordinal);
                return action with
                {
                    Bindings = [.. action.Bindings.Where(b => !devices.Contains(b.Device)).Concat(changed.Where(static b => b.Input.Length > 0))],
                };
            })],
        })];
    }

    /// <summary>
    /// The values of <paramref name="keys"/> in a global.ini of "key=value" lines (a key may carry a
    /// ",P" suffix). Null when the file is missing, too large or not UTF-8.
    /// </summary>
    private static Dictionary<string, string>? Names(string path, HashSet<string> keys)
    {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length > MaximumNamesBytes)
        {
            return null;
        }

        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var reader = new StreamReader(path, new UTF8Encoding(false, true), detectEncodingFromByteOrderMarks: true);
            while (reader.ReadLine() is { } line)
            {
                var equals = line.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }

                var key = line[..equals].Trim();
                if (key.IndexOf(',') is var comma and >= 0)
                {
                    key = key[..comma];
                }

                if (keys.Contains(key))
                {
                    names.TryAdd(key, line[(equals + 1)..].Trim());
                }
            }
        }
        catch (DecoderFallbackException)
        {
            return null;
        }

        return names;
    }

    private static string? Name(Dictionary<string, string> names, string? key) =>
        key is not null && names.TryGetValue(key, out var name) && name.Length > 0 ? name : null;

    private static XElement Load(string path, long maximum)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        if (stream.Length > maximum)
        {
            throw new InvalidDataException();
        }

        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = maximum,
        });
        return XDocument.Load(reader).Root ?? throw new InvalidDataException();
    }

    private static string Required(XElement element, string name) =>
        element.Attribute(name)?.Value is { Length: > 0 } value ? value : throw new InvalidDataException();

    /// <summary>The UILabel "@ui_key" as the key of its name.</summary>
    private static string? Label(XElement element) =>
        element.Attribute("UILabel")?.Value.TrimStart('@') is { Length: > 0 } label ? label : null;

    private static int? MultiTap(XElement element) =>
        int.TryParse(element.Attribute("multiTap")?.Value, out var taps) && taps is >= 1 and <= 9 ? taps : null;
}
