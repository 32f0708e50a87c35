using System.Security.Cryptography;
using System.Text.Json;

namespace GarreRa.HostRuntime.Profiles;

internal sealed partial class SelectedProfileImportCoordinator
{
    /// <summary>
    /// Puts back the showcase fields that the journal leaves out, from the additions file beside
    /// it. A version 2 entry is found by the journal's operation binding; a version 1 entry by the
    /// digest of the journal bytes. The file is read under the same limits, entropy, owner and
    /// integrity checks as the journal, and its clear bytes are zeroed. A missing file or entry
    /// marks the additions unavailable, so the import keeps the stored showcases.
    /// </summary>
    private static Intent? ReadAdditions(string path, string key, byte[] entropy, string? binding, string digest, Intent? intent)
    {
        if (intent is null) return null;
        Check(path);
        if (!File.Exists(path)) return intent with { ShowcaseAdditionsUnavailable = true };
        if (new FileInfo(path).Length > Limit) throw new IOException("Import additions too large.");
        var clear = ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser);
        try
        {
            if (clear.Length > Limit) throw new IOException("Import additions too large.");
            using var document = JsonDocument.Parse(clear);
            LocalPersonalProfileStore.RejectDuplicates(document.RootElement);
            var file = JsonSerializer.Deserialize<AdditionFile>(clear, LocalPersonalProfileStore.Json);
            if (file is null || file.Version is not (1 or 2) || file.Owner != key || file.Entries is null
                || file.Entries.Any(entry => entry is null)
                || file.Integrity != AdditionIntegrity(file.Version, file.Owner, file.Entries))
                throw new IOException("Invalid import additions.");
            var wanted = file.Version == 1 ? digest : binding;
            var fields = file.Entries.LastOrDefault(entry => entry.MainHash == wanted)?.Fields;
            if (fields is null) return intent with { ShowcaseAdditionsUnavailable = true };
            var presentation = intent.Preview.Presentation;
            return intent with
            {
                Content = Merge(intent.Content, fields.Content),
                Previous = intent.Previous is { } previous
                    ? previous with { Content = Merge(previous.Content, fields.Previous) }
                    : null,
                Preview = presentation is null || fields.Presentation is null
                    ? intent.Preview
                    : intent.Preview with
                    {
                        Presentation = presentation with
                        {
                            Content = presentation.Content with
                            {
                                Showcases = presentation.Content.Showcases ?? fields.Presentation.Showcases?.ToArray(),
                                AchievementShowcase = presentation.Content.AchievementShowcase
                                    ?? fields.Presentation.AchievementShowcase?.ToArray()
                            }
                        }
                    }
            };
        }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }
}
