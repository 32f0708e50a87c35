/*
 * Answers two bridge requests for a key bindings viewer. The read request returns the snapshot
 * from KeyBindingsReader together with a small saved view-state file. The save request validates a
 * new view state and rewrites that file. Every request first passes wire-shape, protocol-version
 * and session-generation checks, and a disposed dispatcher or a stale generation gets the
 * "unavailable" error. On a read, the payload is checked strictly, the reader runs off-thread and
 * the generation is checked again. Wire then flattens the snapshot into nested dictionaries, and
 * the view is attached to them. The only state shared between calls is the volatile disposed flag
 * and the lock that serializes saves.
 */
using System.Linq;
using System.Text.Json;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Tools;

/// <summary>Serves key bindings reads and view snapshot saves for the live generation.</summary>
public sealed class KeyBindingsBridgeDispatcher : IBridgeRequestDispatcher, IDisposable
{
    public const string RequestName = "keyBindings.read";
    /// <summary>
    /// Cap on the serialized read response, 900 × 1024 = 921,600 bytes; a larger response is
    /// rebuilt with empty maps and state "format".
    /// </summary>
    private const int MaximumPayloadBytes = 900 * 1024;
    /// <summary>
    /// The pattern match also rejects a null correlation id, so both reads and saves need an id of
    /// at most 256 characters.
    /// </summary>
    private const int MaximumCorrelationLength = 256;

    /// <summary>Capabilities this dispatcher implements.</summary>
    public static IReadOnlyList<string> Capabilities { get; } = [RequestName, SaveViewRequestName];

    /// <summary>Starts a dispatcher over one immutable generation context.</summary>
    public KeyBindingsBridgeDispatcher(
        string dataRoot,
        Func<string?> selectedGameLog,
        Func<long> generation)
        : this(
            new KeyBindingsReader(selectedGameLog, realGameDefaults: true),
            generation,
            Path.Combine(dataRoot, "key-bindings-view.json"))
    {
    }

    /// <summary>Starts a deterministic dispatcher with the injectable pure reader seams.</summary>
    internal KeyBindingsBridgeDispatcher(
        KeyBindingsReader reader,
        Func<long> generation,
        string? viewPath = null)
    {
        // A null viewPath makes ReadView return null and makes a valid save answer Unavailable.
        _reader = reader;
        _generation = generation;
        _viewPath = viewPath;
    }

    /// <summary>The optional view snapshot writer.</summary>
    public const string SaveViewRequestName = "keyBindings.saveView";

    /// <summary>This dispatcher raises no events.</summary>
    public event Action<BridgeEnvelope>? EventReady
    {
        // Subscriptions are discarded, so handlers attached here are never invoked.
        add { }
        remove { }
    }

    /// <summary>Handles one request without shared mutable state or events.</summary>
    public async ValueTask<BridgeDispatchBatch> DispatchAsync(
        BridgeEnvelope request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The order matters: shape and version failures throw BridgeProtocolException and are
            // answered with that exception's code, before any generation or disposed check runs.
            cancellationToken.ThrowIfCancellationRequested();
            BridgeEnvelopeValidator.ValidateWireShape(request);
            BridgeEnvelopeValidator.RequireCurrentVersion(request);
            if (_disposed || request.SessionGeneration != _generation())
            {
                return Unavailable(request);
            }
            // Save requests branch off before the read validation below, so they are held only to
            // SaveView's own rules.
            if (request.Name == SaveViewRequestName && request.MessageType == "request")
            {
                return SaveView(request);
            }
            // The payload must have exactly three or four properties. With three, they can only be
            // schemaVersion, channel and language, because all three are required. With four, the
            // extra one must be localization. schemaVersion must be the integer 1, so 1.5 or "1"
            // fail.
            if (request.MessageType != "request"
                || request.Name != RequestName
                || request.CorrelationId is not { Length: <= MaximumCorrelationLength }
                || request.AccountContext is not null
                || request.Payload.ValueKind != JsonValueKind.Object
                || request.Payload.EnumerateObject().Count() is not (3 or 4)
                || !request.Payload.TryGetProperty("schemaVersion", out var version)
                || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out var mayor)
                || mayor != 1
                || !request.Payload.TryGetProperty("channel", out var channel)
                || channel.ValueKind != JsonValueKind.String
                || !KeyBindingsReader.ValidChannel(channel.GetString())
                || !request.Payload.TryGetProperty("language", out var language)
                || language.ValueKind != JsonValueKind.String
                || !KeyBindingsReader.ValidLanguage(language.GetString())
                || (request.Payload.EnumerateObject().Count() == 4
                    && !request.Payload.TryGetProperty("localization", out _))
                || !OptionalLocalization(request.Payload, out var localization))
            {
                return new BridgeDispatchBatch(
                    BridgeEnvelope.ErrorResponse(
                        request,
                        new BridgeError(
                            "bridge.invalid_envelope",
                            "Invalid key bindings request.",
                            false)),
                    Array.Empty<BridgeEnvelope>());
            }
            var channelValue = channel.GetString()!;
            var languageValue = language.GetString()!;

            // The token only stops the work from starting; once Read is running it finishes.
            // Cancellation is therefore checked again right after.
            var snapshot = await Task.Run(
                () => _reader.Read(channelValue, languageValue, localization),
                cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // The generation may have advanced while the reader was working, so a snapshot from an
            // older generation is dropped as Unavailable rather than returned.
            if (_disposed || request.SessionGeneration != _generation())
            {
                return Unavailable(request);
            }

            var payload = Wire(snapshot);
            // The optional ~1 KB view snapshot rides the same response; a missing
            // or unreadable file is just null, never an error.
            payload["view"] = await Task.Run(ReadView, cancellationToken);
            // The measured size includes the view, so a near-limit snapshot plus the view can
            // trigger the reduction.
            if (JsonSerializer.SerializeToUtf8Bytes(payload).Length > MaximumPayloadBytes)
            {
                // Wire builds a new dictionary, so the view read earlier is kept here and put back
                // on the reduced payload.
                var view = payload["view"];
                // Only the bulk is dropped: channel, path, modification time and defaults fields
                // carry over from the original snapshot.
                payload = Wire(snapshot with
                {
                    State = "format",
                    Maps = Array.Empty<KeyBindingMap>(),
                    NamesState = "unused",
                    NamesPath = null,
                    Localizations = Array.Empty<string>(),
                    Localization = null,
                    LocalizationFallback = false
                });
                payload["view"] = view;
            }
            return new BridgeDispatchBatch(
                BridgeEnvelope.Response(request, payload),
                Array.Empty<BridgeEnvelope>());
        }
        catch (OperationCanceledException)
        {
            return new BridgeDispatchBatch(
                BridgeEnvelope.CancelledResponse(request),
                Array.Empty<BridgeEnvelope>());
        }
        catch (BridgeProtocolException exception)
        {
            // Unlike the invalid-envelope error built above, this error keeps the exception's own
            // code.
            return new BridgeDispatchBatch(
                BridgeEnvelope.ErrorResponse(
                    request,
                    new BridgeError(exception.Code, "Invalid key bindings request.", false)),
                Array.Empty<BridgeEnvelope>());
        }
        catch
        {
            // Every other failure, including IO errors thrown from SaveView, is reported as
            // Unavailable rather than escaping the dispatcher.
            return Unavailable(request);
        }
    }

    /// <summary>
    /// Typed as string?[] so that Contains can take the nullable result of GetString; null is never
    /// a member, so a null value always fails the check.
    /// </summary>
    private static readonly string?[] Keyboards = { "full", "tkl", "p75", "p65", "p60" };
    private static readonly string?[] Mice = { "standard", "many" };
    /// <summary>
    /// Names a save payload may contain. The file written by SaveView omits schemaVersion, and
    /// ReadView does not ask for it.
    /// </summary>
    private static readonly HashSet<string> ViewFields = new(StringComparer.Ordinal)
    {
        "schemaVersion", "keyboard", "mouse", "localization", "listHeight", "listOpen", "notesOpen"
    };

    /// <summary>The snapshot, or null for a missing or unreadable/invalid file.</summary>
    private Dictionary<string, object?>? ReadView()
    {
        if (_viewPath is null)
        {
            return null;
        }
        try
        {
            var info = new FileInfo(_viewPath);
            // Files over 1024 bytes are ignored without being parsed.
            if (!info.Exists || info.Length > 1024)
            {
                return null;
            }
            using var document = JsonDocument.Parse(File.ReadAllBytes(_viewPath));
            var root = document.RootElement;
            string? keyboard = root.TryGetProperty("keyboard", out var k)
                && k.ValueKind != JsonValueKind.Null
                    ? k.GetString()
                    : null;
            // A missing mouse throws KeyNotFoundException, and a non-string mouse throws
            // InvalidOperationException. Both are caught below, so either case discards the whole
            // view.
            var mouse = root.GetProperty("mouse").GetString();
            var viewLocalization = root.TryGetProperty("localization", out var vl)
                && vl.ValueKind == JsonValueKind.String
                    ? vl.GetString()
                    : null;
            // Only keyboard and mouse can void the view. An invalid localization, height or flag
            // just becomes null for that field.
            if ((keyboard is not null && !Keyboards.Contains(keyboard))
                || !Mice.Contains(mouse))
            {
                return null;
            }
            return new Dictionary<string, object?>
            {
                ["keyboard"] = keyboard,
                ["mouse"] = mouse,
                ["localization"] = KeyBindingsReader.ValidLocalization(viewLocalization)
                    ? viewLocalization
                    : null,
                ["listHeight"] = ListHeight(root, out var h) ? h : null,
                ["listOpen"] = Flag(root, "listOpen", out var lo) ? lo : null,
                ["notesOpen"] = Flag(root, "notesOpen", out var no) ? no : null
            };
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException
                or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // A root that is not an object makes TryGetProperty throw InvalidOperationException,
            // which lands here as well.
            return null;
        }
    }

    /// <summary>Persists the viewer memory; every field but schemaVersion and mouse is optional.</summary>
    private BridgeDispatchBatch SaveView(BridgeEnvelope request)
    {
        // keyboard, if present, must be a string from the list, and JSON null is rejected.
        // localization, by contrast, may be null. listHeight and the flags must be valid when
        // present, with no clamping; for example, a listHeight of 100 fails the whole save.
        if (request.AccountContext is not null
            || request.CorrelationId is not { Length: <= MaximumCorrelationLength }
            || request.Payload.ValueKind != JsonValueKind.Object
            || !KnownViewFields(request.Payload)
            || !request.Payload.TryGetProperty("schemaVersion", out var version)
            || version.ValueKind != JsonValueKind.Number
            || !version.TryGetInt32(out var mayor)
            || mayor != 1
            || (request.Payload.TryGetProperty("keyboard", out var keyboard)
                && (keyboard.ValueKind != JsonValueKind.String
                    || !Keyboards.Contains(keyboard.GetString()!)))
            || !request.Payload.TryGetProperty("mouse", out var mouse)
            || mouse.ValueKind != JsonValueKind.String
            || !Mice.Contains(mouse.GetString()!)
            || !OptionalLocalization(request.Payload, out var localization)
            || !Optional<int>(request.Payload, "listHeight", ListHeight, out var listHeight)
            || !Optional<bool>(request.Payload, "listOpen", (JsonElement e, out bool v) => Flag(e, "listOpen", out v), out var listOpen)
            || !Optional<bool>(request.Payload, "notesOpen", (JsonElement e, out bool v) => Flag(e, "notesOpen", out v), out var notesOpen))
        {
            return new BridgeDispatchBatch(
                BridgeEnvelope.ErrorResponse(
                    request,
                    new BridgeError(
                        "bridge.invalid_envelope",
                        "Invalid key bindings request.",
                        false)),
                Array.Empty<BridgeEnvelope>());
        }
        // Checked after validation, so a malformed save is an invalid-envelope error even when no
        // view path is set.
        if (_viewPath is null)
        {
            return Unavailable(request);
        }
        var file = new Dictionary<string, object?>
        {
            ["mouse"] = mouse.GetString(),
            ["localization"] = localization,
            ["listHeight"] = listHeight,
            ["listOpen"] = listOpen,
            ["notesOpen"] = notesOpen
        };
        // When keyboard was absent, TryGetProperty left a default element of kind Undefined. The
        // key is then left out of the file, while the other absent optionals are written as null.
        if (keyboard.ValueKind == JsonValueKind.String)
        {
            file["keyboard"] = keyboard.GetString();
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(file);
        // Serializes saves made through this instance, so the reparse-point check, temporary write
        // and move of one save do not interleave with another's.
        lock (_saveGate)
        {
            // If the directory does not exist, GetAttributes throws, and DispatchAsync's catch-all
            // reports that as Unavailable.
            var directory = Path.GetDirectoryName(_viewPath)!;
            // A reparse point would redirect the atomic swap outside the root.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0
                || (File.Exists(_viewPath)
                    && (File.GetAttributes(_viewPath) & FileAttributes.ReparsePoint) != 0))
            {
                return Unavailable(request);
            }
            // Written complete in a fresh sibling, then swapped atomically.
            var temporary = Path.Combine(
                directory,
                $"key-bindings-view.{Guid.NewGuid():N}.tmp");
            try
            {
                // CreateNew fails rather than reuse an existing file, and the random name keeps
                // that from happening in normal use.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes);
                }
                File.Move(temporary, _viewPath, overwrite: true);
            }
            finally
            {
                // Reached when writing or moving failed, so a partial temporary file is not left
                // beside the target.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
        // The response only confirms the write; it does not echo the saved state.
        return new BridgeDispatchBatch(
            BridgeEnvelope.Response(
                request,
                new Dictionary<string, object?> { ["schemaVersion"] = 1, ["saved"] = true }),
            Array.Empty<BridgeEnvelope>());
    }

    /// <summary>Two to seven distinct fields, each one of the known seven.</summary>
    private static bool KnownViewFields(JsonElement payload)
    {
        // Duplicate names survive EnumerateObject. For example, {"mouse":…,"mouse":…} gives a
        // count of 2 but only 1 distinct name, so it is rejected.
        var names = payload.EnumerateObject().Select(property => property.Name).ToList();
        return names.Count >= 2
            && names.Count <= 7
            && names.Distinct(StringComparer.Ordinal).Count() == names.Count
            && names.All(ViewFields.Contains);
    }

    /// <summary>
    /// Readers take the whole payload and look their field up themselves, so the name passed to
    /// Optional must match the one the reader uses.
    /// </summary>
    private delegate bool FieldReader<T>(JsonElement payload, out T value);

    /// <summary>Absent yields null; present must be valid (no clamping).</summary>
    private static bool Optional<T>(
        JsonElement payload,
        string name,
        FieldReader<T> read,
        out T? value) where T : struct
    {
        // For example, an absent listHeight returns true with null. listHeight 5000 returns false,
        // and listHeight 300 returns true with 300.
        value = null;
        if (!payload.TryGetProperty(name, out _))
        {
            return true;
        }
        if (!read(payload, out var parsed))
        {
            return false;
        }
        value = parsed;
        return true;
    }

    private static bool ListHeight(JsonElement payload, out int height)
    {
        height = 0;
        // TryGetInt32 fails for fractions or values beyond Int32, so 120.5 fails. The range is
        // inclusive, so 120 and 4000 both pass.
        return payload.TryGetProperty("listHeight", out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out height)
            && height is >= 120 and <= 4000;
    }

    private static bool Flag(JsonElement payload, string name, out bool flag)
    {
        flag = false;
        // Only JSON true or false counts; 0, 1 and "true" are rejected.
        if (!payload.TryGetProperty(name, out var value)
            || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return false;
        }
        flag = value.GetBoolean();
        return true;
    }

    /// <summary>Absent or null passes as no localization; a string must be a valid code.</summary>
    private static bool OptionalLocalization(JsonElement payload, out string? localization)
    {
        localization = null;
        if (!payload.TryGetProperty("localization", out var value))
        {
            return true;
        }
        // An optional field accepts absent or a string; null is not a locale code.
        if (value.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        if (value.ValueKind != JsonValueKind.String
            || !KeyBindingsReader.ValidLocalization(value.GetString()))
        {
            return false;
        }
        localization = value.GetString();
        return true;
    }

    /// <summary>
    /// The only error built with true as its third argument; the invalid-request errors pass false.
    /// </summary>
    private static BridgeDispatchBatch Unavailable(BridgeEnvelope request) => new(
        BridgeEnvelope.ErrorResponse(
            request,
            new BridgeError(
                "keyBindings.unavailable",
                "Key bindings are unavailable.",
                true)),
        Array.Empty<BridgeEnvelope>());

    /// <summary>
    /// Field names here fix the response's JSON shape. A null Localizations becomes an empty array,
    /// and maps, actions and bindings are materialized into arrays before serialization.
    /// </summary>
    private static Dictionary<string, object?> Wire(KeyBindingsSnapshot snapshot) => new()
    {
        ["schemaVersion"] = 1,
        ["state"] = snapshot.State,
        ["channel"] = snapshot.Channel,
        ["path"] = snapshot.Path,
        ["modifiedAtUtc"] = snapshot.ModifiedAt,
        ["defaultsVersion"] = snapshot.DefaultsVersion,
        ["defaultsRelease"] = snapshot.DefaultsRelease,
        ["localizations"] = snapshot.Localizations ?? Array.Empty<string>(),
        ["localization"] = snapshot.Localization,
        ["localizationFallback"] = snapshot.LocalizationFallback,
        ["namesState"] = snapshot.NamesState,
        ["namesPath"] = snapshot.NamesPath,
        ["maps"] = snapshot.Maps.Select(map => new Dictionary<string, object?>
        {
            ["name"] = map.Name,
            ["localizedName"] = map.LocalizedName,
            ["actions"] = map.Actions.Select(action => new Dictionary<string, object?>
            {
                ["name"] = action.Name,
                ["localizedName"] = action.LocalizedName,
                ["bindings"] = action.Bindings.Select(binding => new Dictionary<string, object?>
                {
                    ["device"] = binding.Device,
                    ["instance"] = binding.Instance,
                    ["input"] = binding.Input,
                    ["customized"] = binding.Customized,
                    ["multiTap"] = binding.MultiTap,
                    ["mode"] = binding.Mode
                }).ToArray()
            }).ToArray()
        }).ToArray()
    };

    public void Dispose()
    {
        // Only sets the flag; nothing is released. A read already in flight sees the flag at its
        // second check and returns Unavailable, but a save already past its checks still
        // completes.
        _disposed = true;
    }

    private readonly string? _viewPath;
    private readonly object _saveGate = new();
    private readonly KeyBindingsReader _reader;
    private readonly Func<long> _generation;
    /// <summary>
    /// Volatile so that a Dispose on one thread is seen by dispatches running on other threads.
    /// </summary>
    private volatile bool _disposed;
}
