using GarreRa.HostRuntime;
using GarreRa.HostRuntime.Communities;

namespace GarreRa.NativeBridge;

/// <summary>
/// What a file staged for the front end is for.
/// </summary>
public enum Role
{
    AchievementIdeaImage,
}

/// <summary>
/// Stages files that the host hands over to the front end (the transfer.offer event): each one is
/// written under one of <see cref="NodeFileAccess.Roots"/> and named by the handle returned for it.
/// </summary>
public interface INodeFileAccess
{
    string[] StageOptionalRootBinary(Role role, IReadOnlyList<byte[]> files);
}

/// <summary>
/// The file transfer folder of this device, transfer-v1 under the data root; a staged file is
/// "&lt;role&gt;-&lt;32 hex digits&gt;.bin" there, written before its handle is returned.
/// </summary>
public sealed class NodeFileAccess : INodeFileAccess
{
    public static string[] Roots => [Path.Combine(HostDataRoot.CurrentRoot, "transfer-v1")];

    public static INodeFileAccess Create() => new NodeFileAccess();

    public string[] StageOptionalRootBinary(Role role, IReadOnlyList<byte[]> files)
    {
        var folder = Directory.CreateDirectory(Roots[0]).FullName;
        return [.. files.Select(bytes =>
        {
            var handle = $"{role}-{Guid.NewGuid():N}.bin";
            File.WriteAllBytes(Path.Combine(folder, handle), bytes);
            return handle;
        })];
    }
}

/// <summary>
/// A picked image as the PNG bytes of its preview, a PNG data URL.
/// </summary>
internal static class CommunityLogoSourcePng
{
    extension(CommunityLogoSource source)
    {
        internal byte[] Png => source.PreviewImageData.StartsWith("data:image/png;base64,", StringComparison.Ordinal)
            ? Convert.FromBase64String(source.PreviewImageData["data:image/png;base64,".Length..])
            : throw new InvalidDataException("The picked image is not a PNG.");
    }
}
