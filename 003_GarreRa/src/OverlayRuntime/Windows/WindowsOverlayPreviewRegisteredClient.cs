/*
 * Finds the single top-level window that a client process tagged with properties naming this
 * host's pid, a lease token and a connection epoch. A preview viewport is resolved only while that
 * registration stays unchanged. Resolve brackets the viewport resolver between reads of those
 * properties. Capture pins the credentials seen at one moment and returns a delegate that repeats
 * the comparison on every call. An optional isCurrent delegate can veto all of it.
 */
using System;
using System.Runtime.InteropServices;
using GarreRa.Desktop;
using GarreRa.HostRuntime.Overlay;

namespace GarreRa.OverlayRuntime.Windows
{
    /// <summary>
    /// Locates the one native window that a client process registered under this host's server lease.
    /// </summary>
    public sealed class WindowsOverlayPreviewRegisteredClient
    {
        private const string LeaseProperty = "GarreRa.NativeHostBridge.PrimaryLease";
        private const string ServerProperty = "GarreRa.NativeHostBridge.ServerPid";
        private const string EpochProperty = "GarreRa.NativeHostBridge.ConnectionEpoch";

        private int expectedPid;
        private int hostPid;
        /// <summary>
        /// Null means no veto: `?.Invoke() == false` is then false, and the final check in Resolve
        /// falls back to true.
        /// </summary>
        private Func<bool> isCurrent;

        /// <summary>
        /// Records the durable client identity and the host PID used to recognise its pair lease.
        /// </summary>
        public WindowsOverlayPreviewRegisteredClient(int clientProcessId, int hostProcessId, Func<bool> isCurrent = null)
        {
            expectedPid = clientProcessId;
            hostPid = hostProcessId;
            this.isCurrent = isCurrent;
        }

        /// <summary>
        /// Captures the lease credentials once, then exposes a viewport only while that same lease stays registered.
        /// </summary>
        public Func<OverlayPreviewClientViewport?> Capture()
        {
            // With no viewport now, callers get null instead of a delegate that would always fail.
            if (Resolve() is null)
            {
                return null;
            }

            // Registration is read again after Resolve; a window that vanished in between gives a
            // zero handle and a null result.
            var lease = Registered();
            var token = GetProp(lease.Window, LeaseProperty);
            var epoch = GetProp(lease.Window, EpochProperty);
            return lease.Window == IntPtr.Zero || token == IntPtr.Zero || epoch == IntPtr.Zero ? null : (() =>
            {
                bool Same() =>
                    lease.Equals(Registered()) && token == GetProp(lease.Window, LeaseProperty) &&
                    epoch == GetProp(lease.Window, EpochProperty);
                // Same is checked before and after Resolve, so a lease or epoch change at either
                // point returns null, even for a new window of the same pid.
                return Same() ? Resolve() is { } value && Same() ? value : null : null;
            });
        }

        /// <summary>
        /// Resolves the viewport only if the registration is unchanged across the read.
        /// </summary>
        public OverlayPreviewClientViewport? Resolve()
        {
            try
            {
                // Runs only inside the host process this object names and only for a positive
                // client pid.
                if (expectedPid <= 0 || hostPid != Environment.ProcessId || (isCurrent?.Invoke() == false))
                {
                    return null;
                }

                var lease = Registered();
                if (lease.Window == IntPtr.Zero)
                {
                    return null;
                }

                var token = GetProp(lease.Window, LeaseProperty);
                var epoch = GetProp(lease.Window, EpochProperty);
                var resolver = new OverlayPreviewClientViewportResolver(Registered);
                var viewport = resolver.Resolve();
                // Tuple equality compares handle, pid and validity, so the viewport survives only
                // if the same window still holds the same lease and epoch and isCurrent still
                // agrees.
                return token != IntPtr.Zero && epoch != IntPtr.Zero && token == GetProp(lease.Window, LeaseProperty) && epoch == GetProp(lease.Window, EpochProperty) && lease.Equals(Registered()) && (isCurrent?.Invoke() ?? true) ? viewport : null;
            }
            catch
            {
                // Exceptions from isCurrent, the resolver or interop all become no viewport.
                return null;
            }
        }

        private (IntPtr Window, int ProcessId, bool Valid) Registered()
        {
            if (isCurrent?.Invoke() == false)
            {
                return (IntPtr.Zero, expectedPid, false);
            }

            var window = IntPtr.Zero;
            var count = 0;
            // There must be exactly one native client per process. Any duplicate is ambiguous, so fail closed.
            if (!EnumWindows(
                    (candidate, _) =>
                    {
                        GetWindowThreadProcessId(candidate, out var pid);
                        // GetAncestor with GA_ROOT returning the window itself keeps only
                        // top-level windows; ServerPid must equal this host's pid and both lease
                        // and epoch must be set.
                        if ((long)pid == expectedPid && GetAncestor(candidate, 2u) == candidate &&
                            GetProp(candidate, ServerProperty).ToInt64() == hostPid &&
                            GetProp(candidate, LeaseProperty) != IntPtr.Zero && GetProp(candidate, EpochProperty) != IntPtr.Zero)
                        {
                            window = candidate;
                            count++;
                        }

                        return true;
                    },
                    IntPtr.Zero) || count != 1)
            {
                // A failed enumeration or any count other than one clears the match; otherwise the
                // last matching window seen would win.
                window = IntPtr.Zero;
            }

            return (window, expectedPid, window != IntPtr.Zero);
        }

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumCallback callback, IntPtr state);

        [DllImport("user32.dll", EntryPoint = "GetPropW", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetProp(IntPtr window, string name);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr window, uint flags);

        private delegate bool EnumCallback(IntPtr window, IntPtr state);
    }
}
