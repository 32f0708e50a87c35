using System.Text.Json;

namespace GarreRa.HostRuntime.Onboarding;

internal sealed partial class GuideStateStore {
  /// <summary>
  /// A profile without a state file reads as <see cref="GuideState.Empty"/>. An empty, oversized,
  /// unparsable or invalid file throws InvalidDataException instead of being read as empty.
  /// </summary>
  internal GuideState Read(string profile) {
    var path = StatePath(profile); Safe(path); byte[] bytes;
    try { using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete); if (input.Length is <= 0 or > 8192) throw new InvalidDataException(); bytes = new byte[input.Length]; input.ReadExactly(bytes); if (input.ReadByte() != -1) throw new InvalidDataException(); }
    catch (FileNotFoundException) { return GuideState.Empty; } catch (DirectoryNotFoundException) { return GuideState.Empty; }
    GuideState? value;
    try { using (var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 })) Unique(document.RootElement); value = JsonSerializer.Deserialize<GuideState>(bytes, Json); }
    catch (JsonException error) { throw new InvalidDataException(error.Message, error); }
    if (value is null || value.SchemaVersion != 1 || value.Checklist is null || !Ids(value.Seen, 64) || !Ids(value.Checklist.Done, 16)) throw new InvalidDataException();
    return value;
  }
}
