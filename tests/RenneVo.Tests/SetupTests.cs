/*
 * RenneVoSetup is reached only by reflection, through its private static fields and Build, so
 * these names must match. Install points RENNEVO_CLIENT_URL at a local HttpListener that Serve
 * answers from the client field. It then clicks install and pumps Windows Forms events until the
 * run ends or an error box opens. Tests then check the folder, the update log, the status label
 * and both registry keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Drives the setup's own window as a user does, against a client download served from here.
public class SetupTests : KeyTest
{
    static readonly Type Setup = Assembly.Load("RenneVoSetup").GetType("RenneVoSetup");
    static readonly byte[] BuiltClient = File.ReadAllBytes(Path.Combine(Bin, "RenneVo-Client-540.1.zip"));

    static T Field<T>(string name)
    {
        // The fields are static, so null stands for the instance. A wrong name makes GetField
        // return null, which throws here.
        return (T)Setup.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    static Form Build()
    {
        Setup.GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        return Field<Form>("form");
    }

    // What the download serves: the built client zip, or a 404 when null.
    byte[] client = BuiltClient;

    // Clicks install for `dir` and pumps events until the button reads 閉じる, which is then
    // clicked, or an error box opens; the box (Mono's MessageBoxForm) is closed and its text returned.
    string Install(string dir)
    {
        // Port 0 lets the system pick a free loopback port; the listener stops at once so
        // HttpListener can bind that port.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string prefix = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        using (HttpListener server = new HttpListener()) {
            server.Prefixes.Add(prefix);
            server.Start();
            server.BeginGetContext(Serve, server);
            Environment.SetEnvironmentVariable("RENNEVO_CLIENT_URL", prefix + "client.zip");

            Form form = Build();
            form.Show();
            Field<TextBox>("pathBox").Text = dir;
            Button install = Field<Button>("installBtn");
            install.PerformClick();
            string shown = null;
            // A Windows Forms timer ticks on this thread, also inside a modal box's own message
            // loop, so it can find and close that box.
            using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer()) {
                closer.Interval = 100;
                closer.Tick += delegate {
                    // OpenForms is copied first because closing a form removes it from that
                    // collection mid-loop.
                    Form[] open = new Form[Application.OpenForms.Count];
                    ((ICollection)Application.OpenForms).CopyTo(open, 0);
                    foreach (Form f in open) {
                        if (f == form) continue;
                        // Any form but the setup's is taken to be the box; msgbox_text is a
                        // private field of Mono's MessageBoxForm.
                        shown = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                        f.Close();
                    }
                };
                closer.Start();
                DateTime end = DateTime.Now.AddSeconds(60);
                // DoEvents runs the setup's handlers and the timer; the loop ends on 閉じる, on a
                // box's text, or after 60 seconds.
                while (install.Text != "閉じる" && shown == null && DateTime.Now < end) {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
            }
            Assert.True(shown != null || install.Text == "閉じる", "the install neither ended nor failed");
            if (shown == null) install.PerformClick();
            form.Close();
            return shown;
        }
    }

    /// <summary>
    /// Re-arms BeginGetContext before answering so that later requests are served too. Once Install
    /// disposes the listener, EndGetContext throws and the chain stops.
    /// </summary>
    void Serve(IAsyncResult ar)
    {
        HttpListener server = (HttpListener)ar.AsyncState;
        HttpListenerContext c;
        try { c = server.EndGetContext(ar); server.BeginGetContext(Serve, server); }
        catch (Exception) { return; }
        if (client == null) c.Response.StatusCode = 404;
        else c.Response.OutputStream.Write(client, 0, client.Length);
        c.Response.Close();
    }

    static byte[] Zip(params string[] entries)
    {
        using (MemoryStream m = new MemoryStream()) {
            // Each entry holds its own name as text. The archive is disposed before ToArray
            // because ZipArchive writes its central directory on dispose.
            using (ZipArchive z = new ZipArchive(m, ZipArchiveMode.Create))
                foreach (string e in entries)
                    using (StreamWriter w = new StreamWriter(z.CreateEntry(e).Open())) w.Write(e);
            return m.ToArray();
        }
    }

    [Fact]
    public void WindowShowsTheEmbeddedVersionAndThePerUserFolder()
    {
        Assert.Equal("RenneVo セットアップ 540.1", Build().Text);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        Assert.Equal(Path.Combine(local, "Programs", "RenneVo"), Field<TextBox>("pathBox").Text);

        // A per-user folder that is not ASCII gives way to the fallback
        // (Mono's LocalApplicationData follows XDG_DATA_HOME; under LANG=C.UTF-8 the code page
        // holds Japanese, as on a Japanese system).
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "データ"));
        try {
            // Build runs again so the folder is worked out anew under the changed XDG_DATA_HOME.
            Build();
            Assert.Equal(@"C:\Games\RenneVo", Field<TextBox>("pathBox").Text);
        } finally {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        }
    }

    [Fact]
    public void InstallUnpacksDownloadsUpdatesAndRegisters()
    {
        Assert.Null(Install(Dir));
        Assert.StartsWith("完了しました", Field<Label>("status").Text);
        Assert.True(Field<Button>("installBtn").Enabled, "閉じる started the install again");

        foreach (string f in new string[] { "Launcher.exe", "RenneVoUpdater.exe", "RenneVoUninstall.exe", "RenneVo.cfg",
                                            "RedStoneLocalBypassMutex.exe", Path.Combine("data", "client.txt") })
            Assert.True(File.Exists(Path.Combine(Dir, f)), f);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Bin, "RedStoneLocalBypassMutex.exe")), File.ReadAllBytes(Path.Combine(Dir, "RRLaunch.exe")));
        Assert.False(File.Exists(Path.Combine(Dir, "_client.zip")));
        string[] update = File.ReadAllLines(Path.Combine(Dir, "update.log"));
        Assert.Contains(update.Length + " / " + update.Length, update[update.Length - 1]);

        Dictionary<string, string> game = Values(SetupGameKey);
        Assert.Equal("String:" + Dir, game["path"]);
        Assert.Equal("String:" + Path.GetFileName(Dir), game["Excute Folder"]);
        Assert.Equal("String:RED STONE", game["Title"]);
        Assert.Equal("DWord:540", game["Version"]);
        Dictionary<string, string> entry = Values(UninstallKey);
        Assert.Equal("String:" + Dir, entry["InstallLocation"]);
        Assert.Equal("String:\"" + Path.Combine(Dir, "RenneVoUninstall.exe") + "\"", entry["UninstallString"]);
    }

    [Theory]
    [InlineData("non-ASCII path", "この場所にはインストールできません")]
    [InlineData("unwritable", "このフォルダに書き込めません")]
    [InlineData("file in use", "このフォルダのファイルが使用中です")]
    [InlineData("HTTP error", "ゲームデータの取得に失敗しました")]
    [InlineData("entry outside", "展開先がインストール先の外を指しています")]
    [InlineData("no game body", "ゲーム本体を取得できませんでした")]
    public void InstallRefuses(string situation, string message)
    {
        string dir = Dir;
        FileStream held = null;
        Directory.CreateDirectory(Dir);
        // CI runs as root, which writes anywhere: a folder in the write probe's place refuses it.
        switch (situation) {
            case "non-ASCII path": dir = Path.Combine(Dir, "データ"); break;
            case "unwritable": Directory.CreateDirectory(Path.Combine(Dir, ".rr_test")); break;
            // Launcher.exe stays open with FileShare.None through the install, closed by the using
            // around Install.
            case "file in use": held = new FileStream(Path.Combine(Dir, "Launcher.exe"), FileMode.Create, FileAccess.ReadWrite, FileShare.None); break;
            case "HTTP error": client = null; break;
            // The entry resolves to Dir's sibling: /tmp/RenneVoTest-ab12 gives
            // /tmp/RenneVoTest-ab12.txt, which the asserts below check was never written.
            case "entry outside": client = Zip("../" + Path.GetFileName(Dir) + ".txt"); break;
            case "no game body": client = Zip("data/client.txt"); break;
        }
        string shown;
        // using accepts the null held of the other cases and then disposes nothing.
        using (held) shown = Install(dir);

        Assert.Contains(message, shown);
        Assert.Equal("失敗しました", Field<Label>("status").Text);
        Assert.False(File.Exists(Dir + ".txt"));
        Assert.False(File.Exists(Path.Combine(Dir, "_client.zip")));
    }
}
