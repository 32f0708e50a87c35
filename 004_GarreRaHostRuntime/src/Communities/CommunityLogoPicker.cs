/*
 * Defines the picked-logo record and a picker contract whose default members send wide and avatar
 * requests to the square pick and crop methods unless an implementation overrides them.
 */
using System.Threading.Tasks;

namespace GarreRa.HostRuntime.Communities
{
    public sealed record CommunityLogoSource(string SourceRef, string PreviewImageData, int Width, int Height);

    /// Cross-platform source selector for Community logo creation.
    public interface ICommunityLogoPicker : System.IDisposable
    {
        Task<CommunityLogoSource> PickAsync(System.Threading.CancellationToken token);
        string Crop(string sourceRef, double x, double y, double size);
        void Clear();
        bool SupportsWideImage => false;
        Task<CommunityLogoSource> PickWideAsync(System.Threading.CancellationToken token) => PickAsync(token);
        /// <summary>
        /// Without an override this throws InvalidDataException, which matches SupportsWideImage
        /// defaulting to false.
        /// </summary>
        string CropWide(string sourceRef, string kind, double x, double y, double width) => throw new System.IO.InvalidDataException();
        string CropAvatar(string sourceRef, double x, double y, double size) => Crop(sourceRef, x, y, size);
    }
}
