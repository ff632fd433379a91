/*
 * Opens an unshared lock file in the user data directory; the returned stream is the caller's
 * lease.
 */
namespace GameMonitor.Services;

internal static class UserDataLease
{
    public static FileStream? TryAcquire(string directory)
    {
        Directory.CreateDirectory(directory);
        try
        {
            return new FileStream(Path.Combine(directory, ".instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
        {
            return null;
        }
    }
}
