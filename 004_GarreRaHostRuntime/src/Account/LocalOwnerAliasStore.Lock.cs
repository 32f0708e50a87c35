namespace GarreRa.HostRuntime.Account;

internal sealed partial class LocalOwnerAliasStore
{
    /// <summary>
    /// The store's lock file beside the aliases, held exclusively across processes. A lock held
    /// elsewhere is tried again up to <see cref="LockAttempts"/> times, 25 ms apart, before the
    /// sharing violation is thrown.
    /// </summary>
    private FileStream AcquireFileLock()
    {
        SafeTree();
        Directory.CreateDirectory(_root);
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                    1, FileOptions.DeleteOnClose);
            }
            catch (IOException) when (attempt < LockAttempts && File.Exists(_path + ".lock"))
            {
                Thread.Sleep(25);
            }
        }
    }
}
