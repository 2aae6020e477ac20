using System;
using System.IO;
using Microsoft.Win32;

// Stand-in for the game body (RedStoneLocalBypassMutex.exe in the client zip; the setup also
// embeds it as RedStone.exe), which is not rebuilt. It reads the shared key that RenneVo.cfg
// beside it names and writes what it sees to game.log in its folder, then exits.
static class RedStoneLocalBypassMutex
{
    static void Main()
    {
        string dir = Path.GetDirectoryName(typeof(RedStoneLocalBypassMutex).Assembly.Location);
        string key = File.ReadAllText(Path.Combine(dir, "RenneVo.cfg")).Trim().Trim('\\');
        using (StreamWriter log = File.AppendText(Path.Combine(dir, "game.log")))
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) {
            log.WriteLine("key=HKCU\\" + key + (k == null ? " (none)" : ""));
            if (k == null) return;
            foreach (string name in new string[] { "path", "Excute Folder", "Title", "Version" }) {
                object v = k.GetValue(name);
                log.WriteLine(name + "=" + v + (v == null ? "" : " (" + k.GetValueKind(name) + ")"));
            }
        }
    }
}
