using System.Text.Json;

namespace GarreRa.HostRuntime.Settings;

/// <summary>
/// The menu hotkey in <c>menu-hotkey.v1.json</c> under the data root. A missing or unreadable file
/// gives no binding, switched off, at revision 0; file system failures throw. A save whose
/// expected revision is not the saved one throws <see cref="MenuHotkeyConflictException"/>.
/// </summary>
internal sealed class MenuHotkeyStore : IMenuHotkeyPreferences
{
    internal const string FileName = "menu-hotkey.v1.json";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 4 };
    private readonly string _path;
    private readonly object _gate = new();

    internal MenuHotkeyStore(string root) => _path = Path.Combine(Path.GetFullPath(root), FileName);

    public MenuHotkeyPreferences ReadHotkey()
    {
        lock (_gate)
        {
            var bytes = LocalSettingsFile.Read(_path);
            if (bytes is null) return new(0, "", false);
            try
            {
                var value = JsonSerializer.Deserialize<FileData>(bytes, Json);
                return value is { SchemaVersion: 1, Revision: > 0 } && Valid(new(value.Binding, value.Enabled))
                    ? new(value.Revision, value.Binding, value.Enabled) : new(0, "", false);
            }
            catch (JsonException) { return new(0, "", false); }
        }
    }

    public MenuHotkeyPreferences SaveHotkey(long expectedRevision, MenuHotkeyOptions options)
    {
        if (!Valid(options)) throw new FormatException("Invalid menu hotkey.");
        lock (_gate)
        {
            var current = ReadHotkey();
            if (current.Revision != expectedRevision) throw new MenuHotkeyConflictException();
            var next = new MenuHotkeyPreferences(checked(current.Revision + 1), options.Binding, options.Enabled);
            LocalSettingsFile.Write(_path, JsonSerializer.SerializeToUtf8Bytes(new FileData(1, next.Revision, next.Binding, next.Enabled), Json));
            return next;
        }
    }

    /// <summary>
    /// A binding is keys joined by '+', such as "Ctrl+Shift+M", at most 64 ASCII letters, digits
    /// and '+'; an enabled hotkey needs every key named.
    /// </summary>
    internal static bool Valid(MenuHotkeyOptions options) =>
        options.Binding is { Length: <= 64 } binding &&
        binding.All(static c => char.IsAsciiLetterOrDigit(c) || c == '+') &&
        (!options.Enabled || binding.Split('+').All(static key => key.Length > 0));

    private sealed record FileData(int SchemaVersion, long Revision, string Binding, bool Enabled);
}

/// <summary>
/// The menu hotkey was saved by someone else since it was read.
/// </summary>
internal sealed class MenuHotkeyConflictException : Exception;
