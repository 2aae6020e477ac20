using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class LauncherTests : KeyTest
{
    string[] GameSaw()
    {
        return File.ReadAllLines(Path.Combine(Dir, "game.log"));
    }

    [Fact]
    public void LendsAnExistingKeyToTheGameAndPutsEveryValueBack()
    {
        WriteOriginalKey();
        Dictionary<string, string> before = Values(KeyPath);
        Stage();

        Run("Launcher.exe");

        // During the run the key points at Dir, and Version is the DWord 540 rather than the
        // original string 539.
        Assert.Equal(new string[] {
            @"key=HKCU\" + KeyPath,
            "path=" + Dir + " (String)",
            "Excute Folder=" + Path.GetFileName(Dir) + " (String)",
            "Title=RED STONE (String)",
            "Version=540 (DWord)" }, GameSaw());
        Assert.Equal(before, Values(KeyPath));
        Assert.False(File.Exists(GameKeyGuard.JournalPath()));
    }

    [Fact]
    public void CreatesAMissingKeyForTheRunAndDeletesItWithItsEmptyParent()
    {
        Stage();

        Run("Launcher.exe");

        Assert.Contains("path=" + Dir + " (String)", GameSaw());
        Assert.Null(Values(KeyPath));
        // The kor parent, created for the run and then left empty, must be gone too.
        Assert.Null(Values(@"Software\redstone\kor"));
        Assert.False(File.Exists(GameKeyGuard.JournalPath()));
    }
}
