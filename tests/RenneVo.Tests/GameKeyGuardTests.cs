/*
 * Runs GameKeyGuard in this process against the real HKCU key and journal file. It covers Recover
 * after a crashed launch, Snapshot beside a backup it did not write, and Snapshot and Restore
 * while another thread holds the guard's named mutex. Values compares each value by kind and data,
 * so a changed type also counts as a change.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

public class GameKeyGuardTests : KeyTest
{
    static readonly string Journal = GameKeyGuard.JournalPath();

    [Fact]
    public void RecoverReturnsALeftBackupOnlyWhilePathStillPointsAtUs()
    {
        WriteOriginalKey();
        // CrashedLaunch leaves the key lent to Dir and the backup in the journal, as a launcher
        // killed mid-run would.
        Dictionary<string, string> original = Values(KeyPath);
        CrashedLaunch();
        GameKeyGuard.Recover();
        Assert.Equal(original, Values(KeyPath));
        Assert.False(File.Exists(Journal));

        // Something pointed the key elsewhere after the crash: its change stays.
        CrashedLaunch();
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath)) k.SetValue("path", @"D:\Other");
        Dictionary<string, string> changed = Values(KeyPath);
        GameKeyGuard.Recover();
        Assert.Equal(changed, Values(KeyPath));
        Assert.False(File.Exists(Journal));

        // A damaged backup is dropped without touching the key.
        CrashedLaunch();
        Dictionary<string, string> lent = Values(KeyPath);
        // A key line of @@@ can't be read back as a key path.
        File.WriteAllText(Journal, "v=1\nkey=@@@\nexists=1\n");
        GameKeyGuard.Recover();
        Assert.Equal(lent, Values(KeyPath));
        Assert.False(File.Exists(Journal));
    }

    [Theory]
    [InlineData("v=1\nkey=@@@\nexists=1\n")]
    [InlineData("v=1\nkey=U29mdHdhcmVcb3RoZXI=\nexists=0\n")]   // Software\other
    public void SnapshotRefusesBesideADamagedOrForeignBackupAndKeepsIt(string backup)
    {
        WriteOriginalKey();
        Directory.CreateDirectory(Path.GetDirectoryName(Journal));
        File.WriteAllText(Journal, backup);
        GameKeyGuard.Init(KeyPath, Dir);

        // Snapshot must refuse and must neither use nor delete the file: it stays byte for byte.
        Assert.False(GameKeyGuard.Snapshot());
        Assert.Equal(backup, File.ReadAllText(Journal));
    }

    [Fact]
    public void WhileAnotherHolderHasTheMutexSnapshotAndRestoreLeaveTheKeyAlone()
    {
        WriteOriginalKey();
        CrashedLaunch();
        Dictionary<string, string> lent = Values(KeyPath);
        string backup = File.ReadAllText(Journal);
        using (ManualResetEvent held = new ManualResetEvent(false))
        using (ManualResetEvent done = new ManualResetEvent(false)) {
            // A Mutex belongs to the thread that owns it, and that thread can take it again, so
            // contention needs a second thread. That thread holds the guard's mutex, found by its
            // name, until done is set.
            Thread other = new Thread(delegate() {
                using (Mutex m = new Mutex(false, "RenneVo.GameKeyGuard")) {
                    m.WaitOne();
                    held.Set();
                    done.WaitOne();
                    m.ReleaseMutex();
                }
            });
            other.Start();
            // Snapshot runs only once the other thread owns the mutex.
            held.WaitOne();
            Assert.False(GameKeyGuard.Snapshot());
            GameKeyGuard.Restore();
            done.Set();
            other.Join();
        }
        // Unchanged values and journal show that Restore neither wrote the key nor consumed the
        // backup.
        Assert.Equal(lent, Values(KeyPath));
        Assert.Equal(backup, File.ReadAllText(Journal));
    }
}
