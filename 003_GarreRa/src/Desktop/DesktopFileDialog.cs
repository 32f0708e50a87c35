using System.Runtime.Versioning;
using GarreRa.HostRuntime.Hangar;
using GarreRa.HostRuntime.Onboarding;
using Microsoft.Win32;

namespace GarreRa.Desktop;

/// <summary>
/// The Windows open-file dialog, shown on an STA thread of its own; null when the player closes
/// it without a choice.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class DesktopFileDialog
{
    internal static Task<string?> PickAsync(string title, string filter, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var chosen = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                var dialog = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true, Multiselect = false };
                chosen.TrySetResult(dialog.ShowDialog() == true ? dialog.FileName : null);
            }
            catch (Exception error) { chosen.TrySetException(error); }
        }) { IsBackground = true, Name = "GarreRa.FileDialog" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return chosen.Task.WaitAsync(token);
    }

    /// <summary>English unless the locale is Chinese.</summary>
    internal static string Local(string locale, string cn, string en) =>
        locale.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? cn : en;
}

/// <summary>First use's dialog for the game log; the host then checks the file it names.</summary>
[SupportedOSPlatform("windows")]
public sealed class DesktopLogPicker : IFirstUseLogPicker
{
    public Task<string?> PickAsync(string locale, CancellationToken token) => DesktopFileDialog.PickAsync(
        DesktopFileDialog.Local(locale, "选择游戏日志（Game.log）", "Choose the game log (Game.log)"),
        DesktopFileDialog.Local(locale, "游戏日志 (*.log)|*.log", "Game logs (*.log)|*.log"), token);
}

/// <summary>The dialog for the hangar file an older version of the app kept.</summary>
[SupportedOSPlatform("windows")]
public sealed class DesktopLegacyHangarPicker : ILegacyHangarFilePicker
{
    public Task<string?> PickAsync(string locale, CancellationToken token) => DesktopFileDialog.PickAsync(
        DesktopFileDialog.Local(locale, "选择旧版机库文件", "Choose the old hangar file"),
        DesktopFileDialog.Local(locale, "所有文件 (*.*)|*.*", "All files (*.*)|*.*"), token);
}
