using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

// GameKeyGuard's journal path is fixed, and HKCU is shared: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts with no shared key, no journal and a fresh folder, and leaves none behind.
public abstract class KeyTest : IDisposable
{
    protected const string KeyPath = @"Software\redstone\kor\red.exe";
    // The two keys that the setup writes.
    protected const string SetupGameKey = @"software\L&K Logic Korea\RenneVo";
    protected const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RenneVo";
    protected static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "RenneVoTest-" + Guid.NewGuid().ToString("N"));

    protected KeyTest() { Clean(); }

    public void Dispose()
    {
        GameKeyGuard.Release();
        Clean();
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
    }

    static void Clean()
    {
        foreach (string key in new string[] { @"Software\redstone", SetupGameKey, UninstallKey })
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
        GameKeyGuard.CleanupJournalDir();
    }

    // A shared key that a player's game left, with values of every kind.
    protected static void WriteOriginalKey()
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath)) {
            k.SetValue("path", @"C:\Games\RedStone");
            k.SetValue("Excute Folder", @"%ProgramFiles%\RedStone", RegistryValueKind.ExpandString);
            k.SetValue("Servers", new string[] { "kor1", "kor2" });
            k.SetValue("Blob", new byte[] { 0, 1, 254 });
            k.SetValue("Version", "539");
            k.SetValue("Count", 3, RegistryValueKind.DWord);
            k.SetValue("Stamp", 1L << 40, RegistryValueKind.QWord);
        }
    }

    // A launch that lent the key to Dir and died before it returned it; then the next start's Init.
    protected void CrashedLaunch()
    {
        GameKeyGuard.Init(KeyPath, Dir);
        Assert.True(GameKeyGuard.Snapshot());
        GameKeyGuard.Apply();
        GameKeyGuard.Release();
        GameKeyGuard.Init(KeyPath, Dir);
    }

    // Every value of a key as "kind:data", or null when the key is missing.
    protected static Dictionary<string, string> Values(string key)
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) {
            if (k == null) return null;
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (string n in k.GetValueNames()) {
                object v = k.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                string data = v is byte[] ? BitConverter.ToString((byte[])v)
                            : v is string[] ? string.Join("|", (string[])v) : v.ToString();
                d[n] = k.GetValueKind(n) + ":" + data;
            }
            return d;
        }
    }

    // Copies the built programs into Dir, as the setup lays them out.
    protected void Stage()
    {
        Directory.CreateDirectory(Dir);
        foreach (string f in new string[] { "Launcher.exe", "RenneVoUninstall.exe", "RedStoneLocalBypassMutex.exe", "RenneVo.cfg" })
            File.Copy(Path.Combine(Bin, f), Path.Combine(Dir, f));
    }

    // Runs a program of Dir as a user does, with the registry stand-in from the build output.
    protected void Run(string exe)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, exe) + "\"");
        psi.WorkingDirectory = Dir;
        psi.UseShellExecute = false;
        psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Bin;
        using (Process p = Process.Start(psi)) {
            Assert.True(p.WaitForExit(60000), exe + " did not exit");
            Assert.Equal(0, p.ExitCode);
        }
    }
}
