/*
 * Runs the real uninstaller as a separate process against a staged folder. It checks the whole
 * result at once: the lent key comes back with every value, and the setup's keys, the journal
 * folder and the install folder are gone.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class UninstallTests : KeyTest
{
    [Fact]
    public void ReturnsALeftBorrowAndRemovesWhatTheSetupPlaced()
    {
        // An install: its files and both setup keys; then a launch that crashed with the key lent.
        Stage();
        // Only InstallLocation is written, since the uninstaller deletes both keys whole, whatever
        // they hold.
        foreach (string key in new string[] { SetupGameKey, UninstallKey })
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("InstallLocation", Dir);
        WriteOriginalKey();
        Dictionary<string, string> original = Values(KeyPath);
        CrashedLaunch();

        Run("RenneVoUninstall.exe");

        Assert.Equal(original, Values(KeyPath));
        Assert.Null(Values(SetupGameKey));
        Assert.Null(Values(UninstallKey));
        Assert.False(Directory.Exists(Path.GetDirectoryName(GameKeyGuard.JournalPath())));
        Assert.False(Directory.Exists(Dir));
    }
}
