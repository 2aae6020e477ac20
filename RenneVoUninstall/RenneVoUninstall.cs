/*
 * Settles GameKeyGuard first, while RenneVo.cfg can still be read, and only then deletes. It
 * removes the setup's two HKCU keys, the desktop shortcut and the Start Menu folder, and lastly
 * the install folder itself.
 */
using System;
using System.IO;
using Microsoft.Win32;

// RenneVoUninstall.exe の起動部。借りたままの共用キーを返し、控えの置き場を片付けてから、
// セットアップが登録・配置したものを消す。実行中で消せないものは残る。
static class RenneVoUninstall
{
    // セットアップ（RenneVoSetup）が書く 2 つのキーと、ショートカットの名前。
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RenneVo";
    const string GameKey = @"software\L&K Logic Korea\RenneVo";
    const string AppName = "RenneVo";

    static void Main()
    {
        string dir = Path.GetDirectoryName(typeof(RenneVoUninstall).Assembly.Location);
        GameKeyGuard.Init(File.ReadAllText(Path.Combine(dir, "RenneVo.cfg")), dir);
        GameKeyGuard.Recover();
        GameKeyGuard.Release();
        GameKeyGuard.CleanupJournalDir();

        // With false, a key that is already gone is skipped rather than thrown on, so running the
        // uninstaller again does not fail here.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(GameKey, false);
        // Environment が場所を返さない（空の）フォルダは相対パスにしない。
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (desktop.Length > 0) File.Delete(Path.Combine(desktop, "RenneVo.lnk"));
        string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        string startMenu = Path.Combine(programs, AppName);
        if (programs.Length > 0 && Directory.Exists(startMenu)) Directory.Delete(startMenu, true);
        Remove(dir);
    }

    static void Remove(string dir)
    {
        // Each delete is tried on its own, so a file that can't go is skipped. Its folder, which
        // then can't be emptied, quietly stays.
        foreach (string f in Directory.GetFiles(dir)) { try { File.Delete(f); } catch { } }
        foreach (string d in Directory.GetDirectories(dir)) Remove(d);
        try { Directory.Delete(dir); } catch { }
    }
}
