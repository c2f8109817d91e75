/*
 * Marks a process as using a session by keeping a uniquely named lease file open in a per-session
 * folder. The file records the process id, session and full settings path. ActiveOwners counts the
 * lease files that another handle still holds open.
 */
using System.Text.Json;

namespace PixBatch.Core;
public sealed class PixillionGuiLease : IDisposable
{
    private readonly FileStream lease; private readonly string path;
    private static string DirectoryFor(string session) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PixBatch", "cli-leases", PixillionCommandPipe.PipeName(session));
    public PixillionGuiLease(string session, string settingsPath)
    {
        string dir = DirectoryFor(session); Directory.CreateDirectory(dir);
        path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".lease");
        lease = new(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
        JsonSerializer.Serialize(lease, new { Environment.ProcessId, Session = session, SettingsPath = Path.GetFullPath(settingsPath) });
        lease.Flush();
    }
    public static int ActiveOwners(string session)
    {
        string dir = DirectoryFor(session); if (!Directory.Exists(dir)) return 0; int count = 0;
        foreach (string p in Directory.EnumerateFiles(dir, "*.lease"))
        {
            // An exclusive open fails with IOException while a holder keeps the file open, and
            // that counts as one owner; a file deleted meanwhile is skipped.
            try { using FileStream probe = new(p, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
            catch (FileNotFoundException) { } catch (IOException) { count++; }
        }
        return count;
    }
    public void Dispose()
    {
        lease.Dispose();
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
