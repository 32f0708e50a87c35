/*
 * Finds the game client window a HUD reader may inspect, and maps the HUD region at the bottom
 * left of its client area into captured-image pixels. A foreground window qualifies when its
 * process's snapshot name starts with the game prefix. When background reading is allowed, a
 * throttled search over the top-level windows of matching processes picks the largest one and
 * caches it with its process id in lock-guarded static state. ReadableGameWindow and MayRead both
 * consult that cache, so a window picked for capture is later rechecked against the same pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GarreRa.HostRuntime.Presence;

namespace GarreRa.OverlayRuntime.Windows.HealthReading
{
    /// <summary>
    /// Win32 lookup and placement helpers for the Star Citizen game window that owns the HUD.
    /// </summary>
    internal static class HudGameWindow
    {
        /// <summary>
        /// GW_OWNER for GetWindow; a nonzero result means the window is owned, and owned windows
        /// are never candidates.
        /// </summary>
        private const uint GwOwner = 4;
        /// <summary>
        /// DWMWA_EXTENDED_FRAME_BOUNDS, the visible frame rectangle that TryPanelInImage uses as
        /// the image origin.
        /// </summary>
        private const int DwmExtendedFrameBounds = 9;
        internal const long SearchEveryMilliseconds = 2000;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr window, out Rect rect);

        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr window, ref Point point);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr window, uint command);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr param);

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out Rect value, int size);

        private delegate bool EnumWindowsProc(IntPtr window, IntPtr param);
        /// <summary>
        /// Serialises every read and write of the cached window, its process id and the last search
        /// time.
        /// </summary>
        private static readonly object s_gate = new object();
        /// <summary>
        /// Starting one interval below zero makes the first SearchDue true: with now at 0, 0 -
        /// (-2000) = 2000 meets the threshold, and TickCount64 only grows from there.
        /// </summary>
        private static long s_lastSearch = -SearchEveryMilliseconds;
        /// <summary>
        /// Cached background pick plus the process id it had when chosen; Qualifies rejects the
        /// handle once it belongs to another process.
        /// </summary>
        private static IntPtr s_background;
        private static uint s_backgroundPid;

        /// <summary>
        /// Chooses the only game surface this reader may inspect.
        /// </summary>
        public static IntPtr ReadableGameWindow(bool allowBackground)
        {
            // A foreground game window always wins, and without background permission a zero
            // result here is final.
            var foreground = ForegroundGameWindow();
            if (foreground != IntPtr.Zero || !allowBackground)
            {
                return foreground;
            }

            var background = BackgroundGameWindow();
            // The cache can hold a minimized window, which is kept deliberately below, so it is
            // filtered again here and yields zero while minimized or hidden.
            return IsShown(background) ? background : IntPtr.Zero;
        }

        /// <summary>
        /// Whether a game window is currently readable under the given background policy.
        /// </summary>
        public static bool CanRead(bool allowBackground) => ReadableGameWindow(allowBackground) != IntPtr.Zero;

        /// <summary>
        /// Whether the foreground window belongs to one of the evidence snapshot's Star Citizen processes.
        /// </summary>
        public static bool ForegroundBelongsTo(IReadOnlyCollection<uint> processIds)
        {
            var window = GetForegroundWindow();
            if (window == IntPtr.Zero)
            {
                return false;
            }

            GetWindowThreadProcessId(window, out var processId);
            return processId != 0 && processIds.Contains(processId);
        }

        /// <summary>
        /// Whether a captured surface is either current foreground or an exact visible background candidate.
        /// </summary>
        public static bool MayRead(IntPtr window, bool allowBackground)
            => IsForeground(window) ||
               allowBackground && IsShown(window) && window == BackgroundGameWindow();

        private static bool IsShown(IntPtr window)
            => window != IntPtr.Zero && IsWindow(window) && IsWindowVisible(window) && !IsIconic(window);

        private static IntPtr BackgroundGameWindow()
        {
            lock (s_gate)
            {
                var now = Environment.TickCount64;
                // Between searches the cache is reused only while it is still a visible, unowned
                // window of the same process; Qualifies does not test for minimized.
                var previous = Qualifies(s_background, s_backgroundPid) ? s_background : IntPtr.Zero;
                if (!SearchDue(s_lastSearch, now))
                {
                    return previous;
                }

                // Stamped before enumerating, so a search that finds nothing still waits a full
                // interval before the next one.
                s_lastSearch = now;
                var games = ProcessSnapshotNames.FindProcessIds(
                    name => name.StartsWith("StarCitizen", StringComparison.OrdinalIgnoreCase));
                var best = IntPtr.Zero;
                var bestPid = 0u;
                // Starting below zero lets a matching window whose client area is zero or
                // unreadable still be chosen.
                var bestArea = -1L;
                var previousFound = false;
                if (games.Count > 0)
                {
                    EnumWindows((window, _) =>
                    {
                        // Hidden and owned windows are skipped; returning true keeps the
                        // enumeration going.
                        if (!IsWindowVisible(window) || GetWindow(window, GwOwner) != IntPtr.Zero)
                        {
                            return true;
                        }

                        if (GetWindowThreadProcessId(window, out var pid) == 0 || !games.Contains(pid))
                        {
                            return true;
                        }

                        if (window == previous)
                        {
                            previousFound = true;
                        }

                        // Computed in long with negative extents clamped: a 2560x1440 client gives
                        // 3,686,400. The strict greater-than means a tie keeps the window
                        // enumerated first.
                        var area = GetClientRect(window, out var client)
                            ? (long)Math.Max(0, client.Right - client.Left) * Math.Max(0, client.Bottom - client.Top)
                            : 0;
                        if (area > bestArea)
                        {
                            best = window;
                            bestPid = pid;
                            bestArea = area;
                        }

                        return true;
                    }, IntPtr.Zero);
                }

                // Minimizing the exact same cached process/window is still an in-session absence.
                if (previousFound && IsIconic(previous))
                {
                    best = previous;
                    bestPid = s_backgroundPid;
                }
                // With no matching process, best stays zero and the cache is cleared.
                s_background = best;
                s_backgroundPid = bestPid;
                return best;
            }
        }

        private static bool Qualifies(IntPtr window, uint pid)
            => window != IntPtr.Zero && IsWindow(window) && IsWindowVisible(window) &&
               GetWindow(window, GwOwner) == IntPtr.Zero && GetWindowThreadProcessId(window, out var actual) != 0 && actual == pid;

        /// <summary>
        /// Debounces whole-process enumeration; exact-window validation uses this return instead of the clock.
        /// </summary>
        internal static bool SearchDue(long lastSearch, long now) => now - lastSearch >= SearchEveryMilliseconds;



        /// <summary>
        /// Returns the foreground Star Citizen client window, ignoring other titles (browser tabs, IDEs).
        /// </summary>
        public static IntPtr ForegroundGameWindow()
        {
            var window = GetForegroundWindow();
            if (window == IntPtr.Zero || IsIconic(window))
            {
                return IntPtr.Zero;
            }

            _ = GetWindowThreadProcessId(window, out var processId);
            if (processId == 0)
            {
                return IntPtr.Zero;
            }

            // Null means the pid has no name in the snapshot, which counts as not the game.
            var name = ProcessSnapshotNames.FindForeground(processId);
            return name is not null && name.StartsWith("StarCitizen", StringComparison.OrdinalIgnoreCase)
                ? window
                : IntPtr.Zero;
        }

        /// <summary>
        /// Whether the Star Citizen client window is the live foreground window.
        /// </summary>
        public static bool IsGameForeground() => ForegroundGameWindow() != IntPtr.Zero;

        /// <summary>
        /// Whether the specific captured window is still both foreground and restored.
        /// </summary>
        public static bool IsForeground(IntPtr window) => window != IntPtr.Zero &&
            GetForegroundWindow() == window && !IsIconic(window);

        [StructLayout(LayoutKind.Sequential)]
        private struct Point
        {
            public int X, Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct Rect
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// Client-area HUD panel rectangle in captured-image pixel coordinates.
        /// </summary>
        public static bool TryPanelInImage(
            IntPtr window, int imageWidth, int imageHeight,
            out int x, out int y, out int w, out int h)
            => TryPanelInImage(window, imageWidth, imageHeight, out x, out y, out w, out h, out _, out _);

        public static bool TryPanelInImage(
            IntPtr window, int imageWidth, int imageHeight, out int x, out int y, out int w, out int h,
            out int clientWidth, out int clientHeight)
        {
            // Outputs start at zero for the early false returns; the client size is set before the
            // final bounds test, so it survives a false result from that test.
            x = y = w = h = clientWidth = clientHeight = 0;
            if (!GetClientRect(window, out var rect))
            {
                return false;
            }

            var origin = new Point();
            if (!ClientToScreen(window, ref origin))
            {
                return false;
            }

            // A nonzero HRESULT means no frame rectangle, so no image offset can be computed.
            if (DwmGetWindowAttribute(window, DwmExtendedFrameBounds, out var frame,
                    Marshal.SizeOf<Rect>()) != 0)
            {
                return false;
            }

            var clientW = rect.Right - rect.Left;
            var clientH = rect.Bottom - rect.Top;
            if (clientW <= 0 || clientH <= 0)
            {
                return false;
            }

            clientWidth = clientW;
            clientHeight = clientH;

            // Bottom-left HUD footprint, scaled from a 1440p client height.
            var scale = clientH / 1440.0;
            // Only the width is capped by the client; an oversized height is caught by the final
            // image checks.
            w = Math.Min((int)Math.Round(900 * scale), clientW);
            h = (int)Math.Round(490 * scale);
            // The client origin in screen coordinates minus the frame's top-left gives its offset
            // in a frame-origin image, and adding clientH - h aligns the panel's bottom with the
            // client's bottom edge.
            x = origin.X - frame.Left;
            y = origin.Y - frame.Top + clientH - h;
            // Fails when the panel leaves the image or is under 32 px in either dimension.
            return x >= 0 && y >= 0 && x + w <= imageWidth && y + h <= imageHeight && w >= 32 && h >= 32;
        }
    }
}
