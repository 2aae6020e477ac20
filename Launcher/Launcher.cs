/*
 * Reads the key path from RenneVo.cfg beside the exe and runs the game body from that folder,
 * waiting for it to exit. The finally block returns the key even when the start throws.
 */
using System;
using System.Diagnostics;
using System.IO;

// Launcher.exe の起動部。共用キーを借りてゲーム本体を起動し、終了したら返す。
static class Launcher
{
    static void Main()
    {
        string dir = Path.GetDirectoryName(typeof(Launcher).Assembly.Location);
        GameKeyGuard.Init(File.ReadAllText(Path.Combine(dir, "RenneVo.cfg")), dir);
        try {
            // Settles a backup that a crashed earlier launch left, before a new one is taken.
            GameKeyGuard.Recover();
            // 控えられなければキーには触らない。借りられなくてもゲームは起動する。
            if (GameKeyGuard.Snapshot()) GameKeyGuard.Apply();
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(dir, "RedStoneLocalBypassMutex.exe"));
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            using (Process game = Process.Start(psi)) game.WaitForExit();
        } finally {
            GameKeyGuard.Restore();
            GameKeyGuard.Release();
        }
    }
}
