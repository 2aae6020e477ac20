using System;
using System.Globalization;
using System.IO;
using System.Threading;

// Stand-in for RenneVoUpdater.exe, which talks to the game's patch server (not rebuilt).
// Given --update, it appends a line "<time> <message with n / total>" to update.log for each
// file it checks in its folder, pausing between lines so that the setup can follow the log.
static class RenneVoUpdater
{
    static int Main(string[] args)
    {
        if (Array.IndexOf(args, "--update") < 0) return 1;
        string dir = Path.GetDirectoryName(typeof(RenneVoUpdater).Assembly.Location);
        string log = Path.Combine(dir, "update.log");
        string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
        for (int i = 0; i < files.Length; i++) {
            string line = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " 確認しています "
                          + (i + 1) + " / " + files.Length + " " + Path.GetFileName(files[i]);
            File.AppendAllText(log, line + Environment.NewLine);
            Thread.Sleep(300);
        }
        return 0;
    }
}
